// Stand-in for the Blend SDK's System.Windows.Interactivity: Behavior<T>, attached and detached in code.
namespace System.Windows.Interactivity
{
    /// <summary>
    /// A behaviour for objects of type T: Attach calls OnAttached, Detach calls OnDetaching.
    /// </summary>
    public abstract class Behavior<T> : DependencyObject where T : DependencyObject
    {
        protected T AssociatedObject { get; private set; }

        public void Attach(DependencyObject dependencyObject)
        {
            if (dependencyObject == AssociatedObject)
            {
                return;
            }
            Detach();
            AssociatedObject = (T)dependencyObject;
            OnAttached();
        }

        public void Detach()
        {
            if (AssociatedObject == null)
            {
                return;
            }
            OnDetaching();
            AssociatedObject = null;
        }

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetaching()
        {
        }
    }
}
