# Usage, from the repo root: python3 tools/make_placeholders.py
"""Writes the placeholders mgcb can't build here under src/Content: the models, the
water effect, the light rig and scene environment as MonoGame 3.8.3 .xnb files, and the XACT sound files."""
import os
import struct

CONTENT = os.path.join(os.path.dirname(os.path.abspath(__file__)), '..', 'src', 'Content')

COLOURS = {'blue': (0.2, 0.4, 0.9), 'red': (0.9, 0.2, 0.2), 'yellow': (0.95, 0.85, 0.2),
           'green': (0.2, 0.7, 0.3), 'beige': (0.85, 0.8, 0.65), 'white': (1.0, 1.0, 1.0)}
GREY = (0.5, 0.5, 0.5)

# Model name -> name of its one bone and mesh (the game finds the water mesh by its bone's name).
MODELS = {'Water': 'water', 'sky_sphere': 'sky', 'arctic_sea_plane': 'sea', 'terrain_ring': 'terrain',
          'beige_cube': 'cube', 'beige_cube_top': 'cube', 'igloo': 'igloo', 'fir_tree': 'tree',
          'log_cabin': 'cabin', 'blue_ice_cube': 'ice'}
for colour in ('blue', 'red', 'yellow', 'green'):
    for shape in ('crate', 'cylinder', 'pyramid'):
        MODELS[colour + '_' + shape] = shape

CUES = ['InGameMusic', 'FrontendMusic', 'MenuSelect', 'MenuChoose', 'MenuCancel', 'MenuIncrement',
        'MenuDecrement', 'SwitchCrate', 'SelectIceBlock', 'PlaceIceBlock', 'IceBlockMelts', 'NewCrate',
        'SlideStart', 'SlideLoop', 'SlideStop', 'BumpCrate', 'CrateHome', 'OKMove', 'BadMove', 'Timeout',
        'Tick', 'Winner']
MUSIC_CUES = ('InGameMusic', 'FrontendMusic')

MG = ', MonoGame.Framework'
SUNBURN = 'SynapseGaming.LightingSystem.'


def u7(n):
    """.NET 7-bit encoded int."""
    out = b''
    while n >= 0x80:
        out += bytes([n & 0x7F | 0x80])
        n >>= 7
    return out + bytes([n])


def string(text):
    data = text.encode('utf-8')
    return u7(len(data)) + data


def pack(fmt, *values):
    return struct.pack('<' + fmt, *values)


def write(name, data):
    path = os.path.join(CONTENT, name)
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, 'wb') as out:
        out.write(data)


def write_xnb(asset, readers, body, shared=0):
    """Uncompressed DesktopGL .xnb, version 5: reader list, shared resource count, then the objects."""
    data = u7(len(readers)) + b''.join(string(r) + pack('i', 0) for r in readers) + u7(shared) + body
    write(asset + '.xnb', b'XNBd' + bytes([5, 0]) + pack('i', 10 + len(data)) + data)


def cube(inside):
    """Unit cube as VertexPositionNormalTexture and 16-bit indices, clockwise fronts (XNA culls CCW)."""
    vertices, indices = b'', []
    for axis in range(3):
        for sign in (1, -1):
            normal = [0.0] * 3
            normal[axis] = sign * (-1 if inside else 1)
            u, v = (axis + 1) % 3, (axis + 2) % 3
            base = len(indices) // 6 * 4
            for cu, cv in ((-1, -1), (1, -1), (1, 1), (-1, 1)):
                position = [0.0] * 3
                position[axis], position[u], position[v] = sign * 0.5, cu * 0.5, cv * 0.5
                vertices += pack('8f', *position, *normal, (cu + 1) / 2, (cv + 1) / 2)
            # Corners run counter-clockwise around +axis; a front face must look clockwise to its viewer.
            if (sign > 0) != inside:
                indices += [base, base + 2, base + 1, base, base + 3, base + 2]
            else:
                indices += [base, base + 1, base + 2, base, base + 2, base + 3]
    return vertices, pack('%dH' % len(indices), *indices)


def model(name, bone):
    colour = next((c for word, c in COLOURS.items() if word in name), GREY)
    sky = name == 'sky_sphere'
    if sky:  # the sky keeps MonoGame's BasicEffect: no texture, diffuse, emissive, specular, power, alpha
        effect_reader = 'Microsoft.Xna.Framework.Content.BasicEffectReader' + MG
        effect = string('') + pack('11f', *colour, 0, 0, 0, 0, 0, 0, 16, 1) + bytes([0])
    else:  # everything else carries the SunBurn stand-in's LightingEffect (payload: diffuse colour)
        effect_reader = SUNBURN + 'Effects.Forward.LightingEffectReader, Stubs'
        effect = pack('3f', *colour)
    readers = ['Microsoft.Xna.Framework.Content.' + r + MG for r in
               ('ModelReader', 'StringReader', 'VertexDeclarationReader', 'VertexBufferReader',
                'IndexBufferReader')] + [effect_reader]
    identity = pack('16f', 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1)
    vertices, indices = cube(inside=sky)  # the sky is seen from inside
    body = (u7(1) + pack('I', 1)                          # Model, 1 bone
            + u7(2) + string(bone) + identity             # bone name and transform
            + bytes([0]) + pack('I', 0)                   # no parent, no children
            + pack('i', 1)                                # 1 mesh
            + u7(2) + string(bone) + bytes([1])           # mesh name, parent bone 0 (+1)
            + pack('4f', 0, 0, 0, 0.8661) + u7(0)         # bounding sphere, no tag
            + pack('i', 1)                                # 1 part
            + pack('4i', 0, 24, 0, 12) + u7(0)            # vertex offset/count, start index, triangles, tag
            + u7(1) + u7(2) + u7(3)                       # shared resources: vertex/index buffer, effect
            + bytes([1]) + u7(0))                         # root bone 0 (+1), no tag
    declaration = pack('14i', 32, 3, 0, 2, 0, 0, 12, 2, 3, 0, 24, 1, 2, 0)  # stride, elements
    body += u7(4) + declaration + pack('I', 24) + vertices
    body += u7(5) + bytes([1]) + pack('i', len(indices)) + indices
    body += u7(6) + effect
    write_xnb('Models/' + name, readers, body, shared=3)


def sunburn_assets():
    write_xnb('Effects/Water', [SUNBURN + 'Effects.SasEffectReader, Stubs'], u7(1))
    # One light group holding 2 lights (GameBoard.Update moves LightGroups[0].Lights[1]).
    write_xnb('default_rigs/day_rig', [SUNBURN + 'Lights.LightRigReader, Stubs'], u7(1) + pack('2i', 1, 2))
    write_xnb('default_rigs/day_environment', [SUNBURN + 'Core.SceneEnvironmentReader, Stubs'], u7(1))


def global_settings():
    """BlockSlider.xgs: categories Global, Default, Music; the cue variables Cue.Apply3D sets; no RPC, no DSP."""
    categories = ['Global', 'Default', 'Music']
    variables = [('Distance', 0, 1e6), ('OrientationAngle', 0, 180)]
    cats = b''.join(pack('BHHBHBB', 255, 0, 0, 0, 0xFFFF if c == 'Global' else 0, 180, 3 if c == 'Music' else 2)
                    for c in categories)  # 255 instances, no fades, parent, volume 0 dB, public (+music)
    var_data = b''.join(pack('B3f', 0x0C, 0, low, high) for _, low, high in variables)  # reserved, per cue
    cat_names = b''.join(c.encode() + b'\0' for c in categories)
    var_names = b''.join(v[0].encode() + b'\0' for v in variables)
    start = 77
    offsets = [start, start + len(cats), 0, 0, 0, 0, start + len(cats) + len(var_data),
               start + len(cats) + len(var_data) + len(cat_names), 0, 0, 0]
    header = (b'XGSF' + pack('HHHIIB', 0, 42, 0, 0, 0, 1)
              + pack('7H', len(categories), len(variables), 0, 0, 0, 0, 0) + pack('11I', *offsets))
    write('Sound/BlockSlider.xgs', header + cats + var_data + cat_names + var_names)


def wave_bank():
    """Wave Bank.xwb: in-memory bank holding one silent 0.1 s mono 22050 Hz 16-bit PCM wave."""
    rate, data = 22050, bytes(4410)
    fmt = 0 | 1 << 2 | rate << 5 | 2 << 23 | 1 << 31  # PCM, 1 channel, rate, block align 2, 16-bit
    bank = pack('ii', 0, 1) + b'Wave Bank'.ljust(64, b'\0') + pack('3i', 24, 0, 4)
    entry = pack('I', 0) + pack('I', fmt) + pack('4i', 0, len(data), 0, 0)
    start = 52  # header: magic, version, header version, 5 segments
    segments = [(start, len(bank)), (start + len(bank), len(entry)), (0, 0), (0, 0),
                (start + len(bank) + len(entry), len(data))]
    header = b'WBND' + pack('ii', 46, 44) + b''.join(pack('ii', *s) for s in segments)
    write('Sound/Wave Bank.xwb', header + bank + entry + data)


def sound_bank():
    """Sound Bank.xsb: one simple cue per name, each a simple sound playing wave 0 of "Wave Bank"."""
    names = b''.join(c.encode() + b'\0' for c in CUES)
    start = 74
    cues_at = start + 64
    names_at = cues_at + 5 * len(CUES)
    sounds_at = names_at + len(names)
    # Simple sound: flags, category (1 Default, 2 Music), volume 0 dB, pitch, priority, size, track, bank.
    sounds = b''.join(pack('BHBhBHHB', 0, category, 180, 0, 0, 12, 0, 0) for category in (1, 2))
    cues = b''.join(pack('BI', 0, sounds_at + (12 if c in MUSIC_CUES else 0)) for c in CUES)
    header = (b'SDBK' + pack('HHHIIB', 0, 43, 0, 0, 0, 1)
              + pack('4H', len(CUES), 0, 0, 0) + pack('B', 1) + pack('3H', 2, len(names), 0)
              + pack('10I', cues_at, 0, names_at, 0, 0, 0, start, 0, 0, 0))
    write('Sound/Sound Bank.xsb', header + b'Wave Bank'.ljust(64, b'\0') + cues + names + sounds)


if __name__ == '__main__':
    for name, bone in MODELS.items():
        model(name, bone)
    sunburn_assets()
    global_settings()
    wave_bank()
    sound_bank()
