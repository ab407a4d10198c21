/*
 * Registers a bubbling routed event named TargetUpdated, owned by the Binding type and carrying
 * DataTransferEventArgs, and offers a static method for adding handlers to it.
 */
using System;
using System.Windows;
using System.Windows.Baml2006;
using System.Windows.Controls;
using System.Windows.Data;

namespace AtlasPacker.Controls
{
    public class EventBinding
    {
        public static readonly RoutedEvent TargetUpdatedEvent = EventManager.RegisterRoutedEvent("TargetUpdated", RoutingStrategy.Bubble, typeof(EventHandler<DataTransferEventArgs>), typeof(System.Windows.Data.Binding));

        public static void AddTargetUpdatedHandler(DependencyObject element, EventHandler<DataTransferEventArgs> handler)
        {
        }
    }
}
