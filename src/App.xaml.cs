/*
 * Lets the program load libraries packed into its own executable as embedded resources. After
 * startup, any assembly the runtime cannot find is looked up by a resource name, read into memory
 * and loaded from raw bytes.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;

namespace norvaTro
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // The resource name joins the entry point's namespace, the segment Dll and the
            // requested simple name. For example, a request for NativeUsbLib with entry namespace
            // norvaTro looks for norvaTro.Dll.NativeUsbLib.dll.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                //Get the Current Executing Assembly  
                Assembly CurrentAssembly = Assembly.GetEntryAssembly();

                //Resolve the embedded assembly name.
                string resourceName = $"{CurrentAssembly.EntryPoint.DeclaringType.Namespace}.Dll.{new AssemblyName(args.Name).Name}.dll";
                Assembly.GetExecutingAssembly().GetManifestResourceNames();

                //Create a Stream for the Embedded Assembly, and Load it as Byte[]  
                try
                {
                    using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                    {
                        // Returning null lets normal resolution failure happen for names with no
                        // embedded copy.
                        if (stream == null) return null;

                        byte[] block = new byte[stream.Length];

                        stream.Read(block, 0, block.Length);
                        return Assembly.Load(block);
                    }
                }
                catch (Exception ex)
                {
                    // Read or load failures are rethrown with the resource name, and the original
                    // error is kept as the inner exception.
                    throw new FileLoadException("Cannot find embedded resource - " + resourceName, ex);
                }
            };
        }
    }
}
