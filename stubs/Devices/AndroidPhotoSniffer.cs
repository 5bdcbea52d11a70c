// Stand-in for the phone photo transfer: instead of receiving photos from a phone it watches an inbox
// folder under the program's data folder (PhoneInbox) and hands on every image file that appears there.
using System;
using System.Drawing;
using System.IO;
using System.Threading;

namespace AndroidDataTransportor
{
    public class AndroidPhotoSniffer
    {
        private static readonly AndroidPhotoSniffer _instance = new AndroidPhotoSniffer();
        private FileSystemWatcher _watcher;
        private Action<Image> _photoReceived;

        public static AndroidPhotoSniffer GetInstance()
        {
            return _instance;
        }

        // The folder whose new image files are handed on.
        private static string InboxFolder
        {
            get { return Path.Combine(Common.Utils.GetRootFolder(), "PhoneInbox"); }
        }

        /// <summary>
        /// From now on each image file that appears in the inbox goes to photoReceived (on a worker
        /// thread; the receiver owns the image). A later call replaces the receiver.
        /// </summary>
        public void StartSniffer(Action<Image> photoReceived)
        {
            lock (this)
            {
                _photoReceived = photoReceived;
                if (_watcher != null)
                {
                    return;
                }
                Directory.CreateDirectory(InboxFolder);
                _watcher = new FileSystemWatcher(InboxFolder);
                _watcher.Created += (s, e) => Deliver(e.FullPath);
                _watcher.Renamed += (s, e) => Deliver(e.FullPath);
                _watcher.EnableRaisingEvents = true;
            }
        }

        private void Deliver(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext != ".jpg" && ext != ".jpeg" && ext != ".png" && ext != ".bmp" && ext != ".gif")
            {
                return;
            }
            // The file may still be being written: try for up to ten seconds.
            for (int i = 0; i < 40; i++)
            {
                try
                {
                    Image image = Image.FromStream(new MemoryStream(File.ReadAllBytes(path)));
                    _photoReceived?.Invoke(image);
                    return;
                }
                catch (IOException)
                {
                }
                catch (ArgumentException)
                {
                    // not a complete image yet
                }
                Thread.Sleep(250);
            }
        }
    }
}
