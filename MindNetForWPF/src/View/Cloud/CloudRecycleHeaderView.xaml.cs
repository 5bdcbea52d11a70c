/*
 * Header for the cloud recycle bin section, showing the recycle file count and a fold toggle
 * button. A click flips Folded, which sets PathAngle to 0 when folded and 180 when expanded.
 * PathAngle rotates FoldBtn, both properties raise PropertyChanged, and FoldedStateChanged then
 * reports the new state to listeners.
 */
using System;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows;


using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace MindNetForWPF.View.Cloud
{
    /// <summary>
    /// CloudRecycleHeaderView.xaml 的交互逻辑
    /// </summary>
    public partial class CloudRecycleHeaderView : Grid, INotifyPropertyChanged
    {
        public delegate void FoldedStateChange(bool folded);

        /// <summary>
        /// Starts folded. The angle field defaults to 0, which is the folded angle, although
        /// PathAngle is not applied to the button until Folded is first set.
        /// </summary>
        private bool _folded = true;
        public CloudRecycleHeaderView()
        {
            InitializeComponent();
            this.MaxHeight = 30;
        }
        #region PROPERTY_CHANGE


        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(String propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        public void UpdateRecycleFileCount(int count)
        {
            titleLabel.Content = string.Format("云端回收站 ({0})", count);
        }
        public bool Folded
        {
            get
            {
                return _folded;
            }
            set
            {
                _folded = value;
                if (_folded)
                {
                    PathAngle = 0;
                }
                else
                {
                    PathAngle = 180;
                }
                OnPropertyChanged("Folded");
            }
        }

        private double _angle;
        public double PathAngle
        {
            get { return _angle; }
            set
            {
                _angle = value;
                
                // Each assignment replaces the button's render transform with a new
                // RotateTransform. The angle is in degrees around the element's top-left corner
                // unless RenderTransformOrigin is set elsewhere.
                RotateTransform rotateTransform = new RotateTransform(_angle);
                FoldBtn.RenderTransform = rotateTransform;
                OnPropertyChanged("PathAngle");
            }
        }

        public event FoldedStateChange FoldedStateChanged;
        
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Folded = !Folded;
            // Raised after Folded is set, so listeners receive the already toggled state.
            FoldedStateChanged?.Invoke(_folded);
        }
    }
}
