namespace WPFMindControls.Line
{
    /// <summary>
    /// Subject 的观察者，在其他观察者修改了共享属性后收到通知
    /// </summary>
    public interface Observer
    {
        void OnPropertyChanged(string key, object value);
    }
}
