/*
 * Delegate type for handlers that receive a sender and a VetoableRoutedEventArgs.
 */
using System.Windows;

namespace Reflector.Application.UserInterface.ComponentModel
{
    internal delegate void VetoableRoutedEventHandler(object sender, VetoableRoutedEventArgs args);
}
