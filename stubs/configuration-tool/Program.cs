// Stand-in for the site's configuration tool, for running the installer here: with --installing it
// writes the configuration file that Installer1.Commit checks for, holding the two accounts it was given.
using System;
using System.IO;
using System.Reflection;
using System.Xml;

namespace ConfigurationTool
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            bool installing = false;
            string web = String.Empty;
            string builder = String.Empty;
            foreach (string arg in args)
            {
                if (arg == "--installing")
                    installing = true;
                else if (arg.StartsWith("web="))
                    web = arg.Substring(4);
                else if (arg.StartsWith("builder="))
                    builder = arg.Substring(8);
            }
            if (!installing)
            {
                Console.Error.WriteLine("usage: SobekCM_Web_Configuration --installing web=ACCOUNT builder=ACCOUNT");
                return 1;
            }

            // Under Mono with MONO_IOMAP=all the location can read .../config\NAME.exe, and GetDirectoryName still gives .../config
            string location = Assembly.GetExecutingAssembly().Location;
            XmlWriterSettings settings = new XmlWriterSettings { Indent = true };
            using (XmlWriter writer = XmlWriter.Create(Path.Combine(Path.GetDirectoryName(location), "sobekcm.config"), settings))
            {
                writer.WriteStartElement("Configuration");
                writer.WriteElementString("WebAccount", web);
                writer.WriteElementString("BuilderAccount", builder);
                writer.WriteEndElement();
            }
            return 0;
        }
    }
}
