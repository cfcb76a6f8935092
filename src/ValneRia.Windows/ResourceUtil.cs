/*
 * Reads resources embedded in the assembly that defines a given type. Each manifest name is built
 * from that type's namespace, a folder name and the resource name. Each getter returns null when
 * no resource has that name, and otherwise returns text, a bitmap, an icon or the raw stream.
 */
using System;
using System.Dynamic;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace ValneRia
{
    public class ResourceUtil
    {
        internal Assembly assembly;
        internal string resourcePath;

        public ResourceUtil(Type resourceClass, string folderName = "Resources")
        {
            // For a type in namespace ValneRia and the default folder, "logo.png" is looked up as
            // "ValneRia.Resources.logo.png".
            resourcePath = resourceClass.Namespace + "." + folderName + ".";
            assembly = Assembly.GetAssembly(resourceClass);
        }

        public string GetResourceText(string resourceName)
        {
            Stream stream = assembly.GetManifestResourceStream(resourcePath + resourceName);
            if (stream == null)
            {
                return null;
            }

            using (StreamReader textStreamReader = new StreamReader(stream))
            {
                return textStreamReader.ReadToEnd();
            }
        }

        public System.Drawing.Bitmap GetResourceBitmap(string resourceName)
        {
            Stream stream = assembly.GetManifestResourceStream(resourcePath + resourceName);
            if (stream == null)
            {
                return null;
            }

            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(stream);
            // The stream is left open, because a bitmap read from a stream needs that stream for
            // the bitmap's whole lifetime.
            bmp.SetResolution(192, 192);
            return bmp;
        }

        public System.Drawing.Icon GetResourceIcon(string resourceName)
        {
            Stream stream = assembly.GetManifestResourceStream(resourcePath + resourceName);
            if (stream == null)
            {
                return null;
            }

            System.Drawing.Icon icon = new System.Drawing.Icon(stream);
            stream.Dispose();
            return icon;
        }

        /// <summary>
        /// The stream is returned typed as object and left open, so the caller must dispose it.
        /// </summary>
        public Object GetResourceFile(string resourceName)
        {
            return assembly.GetManifestResourceStream(resourcePath + resourceName);
        }

        public string GetDirectoryPath()
        {
            return Path.GetDirectoryName(assembly.Location);
        }
    }
}
