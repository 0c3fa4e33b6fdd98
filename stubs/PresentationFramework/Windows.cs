// Stand-in for the part of WPF's PresentationFramework that the plug-in touches: Mono has no WPF,
// so this assembly is copied beside the plug-in wherever it runs here. It is not WPF.
using System;
using System.Collections.Generic;

namespace System.Windows
{
    /// <summary>A plain keyed store in place of WPF's resource dictionary.</summary>
    public class ResourceDictionary : Dictionary<object, object>
    {
    }

    public enum MessageBoxResult
    {
        None = 0,
        OK = 1,
    }

    /// <summary>Prints the text a message box would show.</summary>
    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText)
        {
            Console.WriteLine("MessageBox: {0}", messageBoxText);
            return MessageBoxResult.OK;
        }
    }
}
