/*
 * Header row of the recycle list: a title showing the item count and a fold button whose rotation
 * follows the Folded state. Clicking the button flips Folded and raises FoldedStateChanged with
 * the new value, which the parent uses to resize the list.
 */
using Infrastucture;
using Infrastucture.EventNames;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Media;

namespace MindNetForWPF.View.LeftListView
{
    /// <summary>
    /// RecycleHeaderView.xaml 的交互逻辑
    /// </summary>
    public partial class RecycleHeaderView : Grid, INotifyPropertyChanged
    {
        private bool _folded = true;
        private double _angle;
        public event PropertyChangedEventHandler PropertyChanged;

        public delegate void FoldedStateChange(bool folded);

        public event FoldedStateChange FoldedStateChanged;

        public RecycleHeaderView()
        {
            InitializeComponent();
            // Keeps the header at most 30 high, the same height the parent gives the collapsed
            // row.
            MaxHeight = 30;
        }

        protected void OnPropertyChanged(string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void SetRecycleItemCount(int count)
        {
            titleLabel.Content = "本地回收站(" + count + ")";
        }

        public bool Folded
        {
            get => _folded; set
            {
                _folded = value;
                // Folded sets the arrow angle: true gives 0 degrees, false gives 180. PathAngle
                // raises its own change notice before Folded does.
                if (_folded == true)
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
      
        public double PathAngle {
            get=>_angle;
            set
            {
                _angle = value;
                // Each set replaces the button's transform with a new RotateTransform.
                RotateTransform rotateTransform = new RotateTransform(_angle);
                FoldBtn.RenderTransform = rotateTransform;
                OnPropertyChanged("PathAngle");
            }
        }

        private void Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Folded = !Folded;
            FoldedStateChanged?.Invoke(_folded);
        }
    }
}
