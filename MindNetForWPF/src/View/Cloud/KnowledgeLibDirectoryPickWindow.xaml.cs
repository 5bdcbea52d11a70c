/*
 * Lets the user pick one directory from a list and hands the chosen name to the OnUploadDirectory
 * delegate. ShowDirectory hides the loading panel, fills an observable collection of
 * DirectorySelectModel items bound to the list box, and preselects the first item. A null or empty
 * list instead shows the error label and closes the window after 1.5 seconds from a background
 * thread. Clicking either a list item or its radio button makes that item the only selected one,
 * and UpdateState enables the confirm button. Confirm passes the first selected name on and closes
 * the window.
 */
using MindNetForWPF.View.Cloud;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MindNetForWPF.View.Cloud
{
    /// <summary>
    /// KnowledgeLibDirectoryPickWindow.xaml 的交互逻辑
    /// </summary>
    public partial class KnowledgeLibDirectoryPickWindow : Window
    {
        public delegate void UploadDirectory(string directory);
        /// <summary>
        /// Public delegate field rather than an event; it is invoked only from the confirm button,
        /// and only when an item is selected.
        /// </summary>
        public UploadDirectory OnUploadDirectory;
        ObservableCollection<DirectorySelectModel> directorySelectModels = new ObservableCollection<DirectorySelectModel>();
        private bool canSelectAll = true;
        public KnowledgeLibDirectoryPickWindow()
        {
            InitializeComponent();
        }

        public void ShowDirectory(List<string> directorys)
        {
            loadingPanel.Visibility = Visibility.Hidden;
            // Binding before Clear lets the list box follow the clearing and the later adds
            // through the collection's change notifications.
            mListbox.ItemsSource = directorySelectModels;
            directorySelectModels.Clear();
            if (directorys == null || directorys.Count == 0)
            {
                CloseAsync();
                return;
            }
            int i = 0;
            foreach (string temp in directorys)
            {
                DirectorySelectModel model = new DirectorySelectModel();
                model.Name = temp;
                directorySelectModels.Add(model);
                // Only the first directory starts selected, so confirm can pass a name without a
                // click; with a list of a and b, a is preselected.
                if (i == 0)
                {
                    model.Selected = true;
                }
                i++;
            }
            UpdateState();
        }

        public void CloseAsync()
        {
            loadingPanel.Visibility = Visibility.Hidden;
            errorLabel.Visibility = Visibility.Visible;
            // Sleeping on a separate thread keeps the UI responsive while the error label is
            // shown; the close itself is dispatched back to the UI thread.
            Thread closeThread = new Thread(DelayClose);
            closeThread.Start();
        }

        private void DelayClose()
        {
            Thread.Sleep(1500);
            this.Dispatcher.Invoke(() =>
            {
                this.Close();
            });
        }

        private void confirmBtn_Click(object sender, RoutedEventArgs e)
        {
            List<DirectorySelectModel> temps = new List<DirectorySelectModel>();
            temps.AddRange(directorySelectModels);
            // The click handlers keep at most one item selected, so the first match is the chosen
            // directory.
            temps = temps.FindAll(p => p.Selected);
            List<string> paths = new List<string>();
            if (temps.Count > 0)
            {
                var model = temps[0];
                OnUploadDirectory?.Invoke(model.Name);
            }
            this.Close();
        }

        private void ListBoxItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ListBoxItem item = sender as ListBoxItem;
            DirectorySelectModel model = item.DataContext as DirectorySelectModel;
            // Clearing every other item before setting this one keeps exactly one item selected;
            // the radio-button handler does the same.
            foreach (DirectorySelectModel model1 in directorySelectModels)
            {
                if (model1 != model)
                {
                    model1.Selected = false;
                }
            }
            model.Selected = true;
            UpdateState();
        }

        private void UpdateState()
        {
            List<DirectorySelectModel> temps = new List<DirectorySelectModel>();
            temps.AddRange(directorySelectModels);
            temps = temps.FindAll(p => p.Selected);
            // Enables the confirm button as soon as at least one item is selected.
            if (temps.Any())
            {
                confirmBtn.IsEnabled = true;
            }
        }

        private void closeBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void itemCheckBox_Click(object sender, RoutedEventArgs e)
        {
            RadioButton checkBox = sender as RadioButton;
            DirectorySelectModel model = checkBox.DataContext as DirectorySelectModel;
            foreach (DirectorySelectModel model1 in directorySelectModels)
            {
                if (model1 != model)
                {
                    model1.Selected = false;
                }
            }
            model.Selected = true;
            UpdateState();
        }

        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }

    /// <summary>
    /// Selectable list entry; raising PropertyChanged for Selected lets bindings update when the
    /// click handlers change it.
    /// </summary>
    public class DirectorySelectModel : INotifyPropertyChanged
    {
        private bool _selected;

        public string Name { get; set; }

        public bool Selected
        {
            get => _selected;
            set
            {
                // Notifies only on an actual change, so clearing items that are already unselected
                // raises no events.
                if (_selected != value)
                {
                    _selected = value;
                    OnPropertyChanged("Selected");

                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
