// Replacement for EasyStorage (ISaveDevice): the save-device interface the game calls.
using System;
using System.IO;
using Microsoft.Xna.Framework;

namespace EasyStorage
{
    public interface ISaveDevice
    {
        PlayerIndex? ControllingPlayer { get; set; }
        void PromptForDevice();
        bool FileExists(string fileName);
        void Load(string fileName, Action<Stream> loadAction);
        void Save(string fileName, Action<Stream> saveAction);
    }
}
