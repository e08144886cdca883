// Replacement for EasyStorage (SharedSaveDevice): saves and loads real files in one folder, by default
// the user's local application-data folder, then the name given to the constructor. There is no
// removable device, so DeviceSelectorCanceled and DeviceDisconnected are never raised.
using System;
using System.IO;
using Microsoft.Xna.Framework;

namespace EasyStorage
{
    public class SharedSaveDevice : GameComponent, ISaveDevice
    {
        // Folder the files go in; the first device made sets it if it is still unset.
        public static string RootFolder;

        bool selectedPending;

        public SharedSaveDevice(string name)
            : base(null)
        {
            if (RootFolder == null)
            {
                RootFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), name);
            }
        }

        public event EventHandler DeviceSelected;
        public event EventHandler<SaveDeviceEventArgs> DeviceSelectorCanceled;
        public event EventHandler<SaveDeviceEventArgs> DeviceDisconnected;

        public PlayerIndex? ControllingPlayer { get; set; }

        public void PromptForDevice()
        {
            selectedPending = true;
        }

        public override void Update(GameTime gameTime)
        {
            if (selectedPending)
            {
                selectedPending = false;
                if (DeviceSelected != null)
                {
                    DeviceSelected(this, EventArgs.Empty);
                }
            }
        }

        public bool FileExists(string fileName)
        {
            return File.Exists(Path.Combine(RootFolder, fileName));
        }

        public void Load(string fileName, Action<Stream> loadAction)
        {
            using (Stream stream = File.OpenRead(Path.Combine(RootFolder, fileName)))
            {
                loadAction(stream);
            }
        }

        public void Save(string fileName, Action<Stream> saveAction)
        {
            Directory.CreateDirectory(RootFolder);
            // Game processes of one user share the folder: each writes a file of its own, then moves it over the old one.
            string tempFile = Path.Combine(RootFolder, fileName + "." + Environment.ProcessId + ".tmp");
            using (Stream stream = File.Create(tempFile))
            {
                saveAction(stream);
            }
            File.Move(tempFile, Path.Combine(RootFolder, fileName), true);
        }
    }
}
