// Stand-in for DPInst, Windows' driver package installer, which can't be had here.
// It reads the dpinst.xml beside itself, installs (lists) the .inf packages found in the
// subDirectory folders that it names, and exits with their number, as DPInst's low byte does.
using System;
using System.IO;
using System.Reflection;
using System.Xml;

namespace dpinst
{
    static class Program
    {
        static int Main(string[] args)
        {
            // Under Mono the path comes as ...\x64\dpinst.exe: only '/' separates folders
            string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location.Replace('\\', '/'));
            Console.WriteLine("dpinst switches: " + string.Join(" ", args));

            XmlDocument descriptor = new XmlDocument();
            descriptor.Load(Path.Combine(folder, "dpinst.xml"));
            int installed = 0;
            foreach (XmlNode subDirectory in descriptor.SelectNodes("/dpInst/search/subDirectory"))
            {
                foreach (string inf in Directory.GetFiles(Path.Combine(folder, subDirectory.InnerText), "*.inf"))
                {
                    Console.WriteLine("dpinst installs " + inf);
                    installed++;
                }
            }
            return installed;
        }
    }
}
