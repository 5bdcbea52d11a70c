/*
 * Holds details of an image as ready-to-display strings for WPF data binding: its id, size, URL,
 * rotation angle and storage size. One shared instance is handed out by ShareInstance. Each
 * property setter raises PropertyChanged only when the new string differs from the stored one, so
 * bound views refresh only on real changes.
 */
using Infrastucture.EventNames;
using MindMath;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace WPFMindControls.Data
{
    public class ImageInfoData : INotifyPropertyChanged
    {
        private static ImageInfoData _instance;

        /// <summary>
        /// Creates the instance on the first call and returns that same object on every later call,
        /// so every binding that uses it sees the same values.
        /// </summary>
        public static ImageInfoData ShareInstance()
        {
            if (_instance == null)
            {
                _instance = new ImageInfoData();
            }
            return _instance;
        }

        #region 属性
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The null-conditional call means setting a property before any view has subscribed simply
        /// stores the value without raising anything.
        /// </summary>
        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(
                this, new PropertyChangedEventArgs(name));
        }

        private string _ImageID;
        public string ImageID
        {
            get { return _ImageID; }
            set
            {
                // Compares with string equality, so assigning the same text again raises no
                // notification.
                if (_ImageID != value)
                {
                    _ImageID = value;
                    OnPropertyChanged("ImageID");
                }
            }
        }
        private string _ImageSize;

        public string ImageSize
        {
            get { return _ImageSize; }
            set
            {
                if (_ImageSize != value)
                {
                    _ImageSize = value;
                    OnPropertyChanged("ImageSize");
                }
            }
        }

        private string _ImageUrl;
        public string ImageUrl
        {
            get { return _ImageUrl; }
            set
            {
                if (_ImageUrl != value)
                {
                    _ImageUrl = value;
                    OnPropertyChanged("ImageUrl");
                }
            }
        }

        /// <summary>
        /// Rotation and storage size start as display text for zero, so a bound view shows a value
        /// before anything is set.
        /// </summary>
        private string _ImgRotateAngle = "0°";

        public string ImgRotateAngle
        {
            get { return _ImgRotateAngle; }
            set
            {
                if (_ImgRotateAngle != value)
                {
                    _ImgRotateAngle = value;
                    OnPropertyChanged("ImgRotateAngle");
                }
            }
        }

        private string _ImgStroageSize = "0 KB";

        public string ImgStroageSize
        {
            get { return _ImgStroageSize; }
            set
            {
                if (_ImgStroageSize != value)
                {
                    _ImgStroageSize = value;
                    OnPropertyChanged("ImgStroageSize");
                }
            }
        }

        #endregion 属性
    }
}
