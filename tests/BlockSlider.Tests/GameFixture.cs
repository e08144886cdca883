using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using BlockSlider.FrontEnd;
using EasyStorage;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BlockSlider.Tests
{
    /// <summary>The real game, started once for the test run and run by its own loop on a thread of its own.
    /// Tests run code between its frames with Do, wait for frames with Frames/Until and type keys through SDL's event queue.</summary>
    public sealed class GameFixture : IDisposable
    {
        /// <summary>Runs the tests' work inside the game's Update, on the game's thread.</summary>
        class Driver : GameComponent
        {
            /// <summary>
            /// Enqueued from the test thread and drained on the game thread, so it has to be a
            /// concurrent queue. Items run in order, and one that returns false holds back every
            /// item behind it.
            /// </summary>
            public readonly ConcurrentQueue<Func<bool>> Work = new ConcurrentQueue<Func<bool>>();
            public Driver(Game game) : base(game) { }
            public override void Update(GameTime gameTime)
            {
                // a work item returns false to be asked again next frame
                while (Work.TryPeek(out Func<bool> item) && item()) Work.TryDequeue(out item);
            }
        }

        readonly Thread thread;
        Driver driver;
        /// <summary>
        /// The process id keeps parallel test runs out of each other's save and session files.
        /// Dispose deletes the whole folder.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "CrateExpectationsTests-" + Environment.ProcessId);

        internal BlockSlider Game { get; private set; }
        internal FrontEndController FrontEnd { get { return FrontEndController.Instance; } }
        internal GameLogic Logic { get { return FrontEndController.Instance.Logic; } }

        public GameFixture()
        {
            // Both folders are set before the game is constructed, so its saves and network
            // sessions land under Folder.
            SharedSaveDevice.RootFolder = Path.Combine(Folder, "save");
            NetworkSession.SessionFolder = Path.Combine(Folder, "sessions");
            Exception failed = null;
            ManualResetEventSlim created = new ManualResetEventSlim();
            // The game is built and run on this one thread. created is set even when construction
            // throws, so the constructor never waits forever.
            thread = new Thread(() =>
            {
                try { Game = new BlockSlider(); driver = new Driver(Game); Game.Components.Add(driver); }
                catch (Exception e) { failed = e; }
                created.Set();
                // Run blocks this thread until Game.Exit, which Dispose queues.
                if (failed == null) Game.Run();
            });
            thread.Start();
            created.Wait();
            // A construction failure is rethrown on the test thread, so the fixture itself fails
            // to build.
            if (failed != null) throw failed;
            Until(() => FrontEnd.CurrentScreen == "mainmenu");
            Frames(660); // the logos fade in and out first: "Press Start..." is read from 10 s on
            Press(Keys.Enter);
            Frames(40); // the logo moves up, then the menu takes input
        }

        /// <summary>Ends a running game through the game's own path and shows the main menu.</summary>
        internal void ToMainMenu()
        {
            EndGame();
            Do(() => FrontEnd.ShowScreen("mainmenu"));
        }

        /// <summary>Ends a running game through the game's own path.</summary>
        internal void EndGame()
        {
            // The state check runs on the game thread, in the same frame as EndGame, so it can't
            // go stale in between.
            Do(() => { if (Logic.AccessGameState != GameLogic.GameState.PreGame) Logic.EndGame(); });
            Until(() => Logic.AccessGameState == GameLogic.GameState.PreGame, 60);
        }

        /// <summary>Asks step every frame, on the game thread, until it returns true or maxFrames have passed.</summary>
        bool Step(Func<bool> step, int maxFrames)
        {
            Exception failed = null;
            bool met = false;
            int frames = 0;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                // Runs once per frame at the head of the queue. Returning false keeps it there for
                // the next frame.
                driver.Work.Enqueue(() =>
                {
                    try { met = step(); } catch (Exception e) { failed = e; }
                    // step is called at most maxFrames times: with maxFrames 1, exactly once. An
                    // exception ends the wait at once.
                    if (!met && failed == null && ++frames < maxFrames) return false;
                    done.Set();
                    return true;
                });
                // A wall-clock bound, separate from maxFrames, for a game thread that no longer
                // updates.
                Assert.True(done.Wait(TimeSpan.FromMinutes(10)), "the game stopped running");
            }
            // The game thread's exception becomes the inner exception. Callers that check a
            // message must look at InnerException.
            if (failed != null) throw new Exception("on the game thread", failed);
            return met;
        }

        /// <summary>Runs f on the game thread, between frames, and returns its result.</summary>
        internal T Do<T>(Func<T> f)
        {
            T result = default(T);
            // The step always returns true, so f runs exactly once and result is set before Step
            // returns.
            Step(() => { result = f(); return true; }, 1);
            return result;
        }

        internal void Do(Action a) { Step(() => { a(); return true; }, 1); }

        /// <summary>
        /// The step never holds, so this always runs exactly count frames, and the false result is
        /// not asserted.
        /// </summary>
        internal void Frames(int count) { Step(() => false, count); }

        /// <summary>Runs frames until condition holds (checked each frame); fails after maxFrames.</summary>
        internal void Until(Func<bool> condition, int maxFrames = 600)
        {
            Assert.True(Step(condition, maxFrames), "condition not met within " + maxFrames + " frames");
        }

        /// <summary>A field of a game object (or of a type, for a static one), public or not.</summary>
        internal static object Field(object o, string name)
        {
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
            // A Type stands for its static fields, read with a null target. A name that is not
            // found gives a NullReferenceException.
            return (o as Type ?? o.GetType()).GetField(name, all).GetValue(o is Type ? null : o);
        }

        /// <summary>The screen's menu holding the text, or its first menu (game thread).</summary>
        internal Menu MenuOf(string screen, string text = null)
        {
            object s = FrontEnd.GetScreen(screen);
            // Only non-public instance fields are searched. First throws when no menu holds the
            // text.
            return s.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Select(f => f.GetValue(s)).OfType<Menu>()
                .First(m => text == null || m.GetMenuOptionIndex(text) >= 0);
        }

        /// <summary>Highlights a menu item, as the arrow keys would, and presses Enter.</summary>
        internal void Pick(string screen, string text)
        {
            // The highlight is set on the game thread. Enter then goes through SDL like a real
            // key.
            Do(() => { Menu menu = MenuOf(screen, text); menu.HighlightOption(menu.GetMenuOptionIndex(text)); });
            Press(Keys.Enter);
        }

        /// <summary>Presses and releases a key as the keyboard does: through SDL's event queue.</summary>
        internal void Press(Keys key) { Hold(key, true); Hold(key, false); }

        /// <summary>Holds the key down or lets it go, until the game has read it so: a slow frame may run several updates on one poll of SDL's events.</summary>
        internal void Hold(Keys key, bool down)
        {
            PushKey(key, down);
            // The key is pushed once; the wait is capped at 30 frames.
            Until(() => Helpers.InputHelper.Instance.IsKeyDown(key) == down, 30);
        }

        /// <summary>
        /// Follows SDL2's keyboard event, padded by pad1..pad3 to 56 bytes (12 + 4 + 8 + 2, 2
        /// padding, 4 + 24). SDL_PushEvent copies a whole SDL_Event of that size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct KeyboardEvent
        {
            public uint type, timestamp, windowID;
            public byte state, repeat, padding2, padding3;
            public int scancode, sym;
            public ushort mod;
            public uint unused;
            public long pad1, pad2, pad3;
        }

        /// <summary>
        /// Binds to the Linux SDL2 shared library by name, so these tests run only where it loads.
        /// </summary>
        [DllImport("libSDL2-2.0.so.0")] static extern int SDL_PushEvent(ref KeyboardEvent e);

        static void PushKey(Keys key, bool down)
        {
            int sym;
            // SDL keycodes for letters are lowercase ASCII: Keys.C gives 'a' + 2 = 99. F1 to F12
            // are consecutive: F3 is 0x4000003A + 2.
            if (key >= Keys.A && key <= Keys.Z) sym = 'a' + (key - Keys.A);
            else if (key >= Keys.F1 && key <= Keys.F12) sym = 0x4000003A + (key - Keys.F1);
            else switch (key)
            {
                case Keys.Enter: sym = 13; break;
                case Keys.Escape: sym = 27; break;
                case Keys.Space: sym = 32; break;
                case Keys.Delete: sym = 127; break;
                case Keys.Right: sym = 0x4000004F; break;
                case Keys.Left: sym = 0x40000050; break;
                case Keys.Down: sym = 0x40000051; break;
                case Keys.Up: sym = 0x40000052; break;
                // A key with no mapping here throws rather than pushing a wrong keycode.
                default: throw new ArgumentException(key.ToString());
            }
            // type and state both follow down. scancode stays 0, so only sym names the key.
            KeyboardEvent e = new KeyboardEvent { type = down ? 0x300u : 0x301u, state = (byte)(down ? 1 : 0), sym = sym };
            SDL_PushEvent(ref e);
        }

        public void Dispose()
        {
            // Exit is queued as work so it runs on the game thread.
            driver.Work.Enqueue(() => { Game.Exit(); return true; });
            // The join is bounded, so a hung game can't stop the test run from finishing.
            thread.Join(10000);
            // IOException is swallowed, so files still held leave the folder behind.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Every test class in the "Game" collection shares one GameFixture. With parallelization off
    /// for the assembly, only one test drives the game at a time.
    /// </summary>
    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture> { }
}
