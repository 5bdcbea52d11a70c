// Stand-in for the Blend SDK's System.Windows.Interactivity: Behavior<T>, attached in code (the program never detaches one).
namespace System.Windows.Interactivity
{
    /// <summary>
    /// A behaviour for objects of type T: Attach calls OnAttached.
    /// </summary>
    public abstract class Behavior<T> : DependencyObject where T : DependencyObject
    {
        protected T AssociatedObject { get; private set; }

        public void Attach(DependencyObject dependencyObject)
        {
            AssociatedObject = (T)dependencyObject;
            OnAttached();
        }

        protected virtual void OnAttached()
        {
        }

        // Overridden by behaviours; not called, as nothing detaches.
        protected virtual void OnDetaching()
        {
        }
    }
}
