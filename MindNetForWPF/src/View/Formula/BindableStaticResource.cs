/*
 * Resolves a static resource whose key comes from a binding. The binding is pointed at the target
 * element's DataContext and evaluated once on a throwaway object. Its result becomes the key for
 * the normal static-resource lookup.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace MindNetForWPF.View.Formula
{
    public class BindableStaticResource : StaticResourceExtension
    {
        /// <summary>
        /// Private attached property used only as a slot for evaluating MyBinding and reading back
        /// its value.
        /// </summary>
        private static readonly DependencyProperty DummyProperty = DependencyProperty.RegisterAttached("Dummy", typeof(object), typeof(DependencyObject), new UIPropertyMetadata(null));

        static BindableStaticResource()
        {
        }

        public Binding MyBinding { get; set; }

        public BindableStaticResource() { }

        public BindableStaticResource(Binding binding)
        {
            MyBinding = binding;
        }

        public override Object ProvideValue(IServiceProvider serviceProvider)
        {
            var serviceProvider2 = (IProvideValueTarget)serviceProvider.GetService(typeof(IProvideValueTarget));
            // The target must be a FrameworkElement, because the binding source is taken from its
            // DataContext; any other target fails this cast.
            FrameworkElement targetObject = (FrameworkElement)serviceProvider2.TargetObject;
            MyBinding.Source = targetObject.DataContext;
            DependencyObject obj = new DependencyObject();
            BindingOperations.SetBinding(obj, DummyProperty, MyBinding);
            // This goes through the null-ignoring setter below, so a null binding result leaves
            // any key set earlier in place.
            ResourceKey = obj.GetValue(DummyProperty);

            if (ResourceKey == null)
                return null;

            return base.ProvideValue(serviceProvider);
        }

        public new object ResourceKey
        {
            get { return base.ResourceKey; }
            set
            {
                // Null keys are dropped so that a binding that has not resolved never overwrites a
                // usable key.
                if (value == null) return;
                base.ResourceKey = value;
            }
        }
    }
}
