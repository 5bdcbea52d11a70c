// Stand-in for the camera capture wizard: instead of taking a photo with a camera it asks for an
// image file and hands that image on as the photo.
using System;
using System.Drawing;
using System.IO;
using Microsoft.Win32;

namespace GraphicsLayoutHelper
{
    public class CameraWizard
    {
        private readonly Action<Image> _photoTaken;

        /// <param name="photoTaken">receives the photo; the receiver owns (and disposes) it</param>
        public CameraWizard(Action<Image> photoTaken)
        {
            _photoTaken = photoTaken;
        }

        /// <summary>
        /// Asks for an image file; a chosen file that reads as an image goes to the callback.
        /// Returns whether a photo was handed on.
        /// </summary>
        public bool ShowDialog()
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = "选择照片";
            dialog.Filter = "图片|*.jpg;*.jpeg;*.png;*.bmp;*.gif|所有文件|*.*";
            if (dialog.ShowDialog() != true)
            {
                return false;
            }
            Image image;
            try
            {
                // Read into memory so the file is not kept locked.
                image = Image.FromStream(new MemoryStream(File.ReadAllBytes(dialog.FileName)));
            }
            catch (Exception)
            {
                return false;
            }
            _photoTaken?.Invoke(image);
            return true;
        }
    }
}
