// Stand-in for the JV-Link COM library (JVDTLabLib), which is Windows-only and fed by a paid
// data service. Only the members OddsJvBridge calls are here. Records come from the file
// <Spec>_<Key>.txt in the folder named by JVLINK_STUB_DIR (the current folder when unset),
// one record a line; data that spans more files goes on in <Spec>_<Key>.2.txt, .3.txt and so
// on. The settings dialog is not drawn.
using System;
using System.IO;

namespace JVDTLabLib
{
    public interface IJVLink
    {
        string m_JVLinkVersion { get; }
        int JVInit(string sid);
        int JVSetUIProperties();
        int JVRTOpen(string dataSpec, string key);
        int JVGets(ref object buff, int size, ref string fileName);
        void JVClose();
    }

    public class JVLinkClass : IJVLink
    {
        // -1 is "no data" when opening and a switch to the next file when reading; the other
        // failures use codes the caller treats as errors.
        const int NoData = -1;
        const int FileSwitch = -1;
        const int BadArgument = -100;
        const int NotInitialised = -101;

        bool initialised;
        FileStream file;
        string basePath;
        int part;

        public string m_JVLinkVersion
        {
            get { return typeof(JVLinkClass).Assembly.GetName().Version.ToString(); }
        }

        public int JVInit(string sid)
        {
            if (string.IsNullOrWhiteSpace(sid)) return BadArgument;
            initialised = true;
            return 0;
        }

        public int JVSetUIProperties()
        {
            return initialised ? 0 : NotInitialised;
        }

        public int JVRTOpen(string dataSpec, string key)
        {
            if (string.IsNullOrWhiteSpace(dataSpec) || string.IsNullOrWhiteSpace(key)) return BadArgument;
            var dir = Environment.GetEnvironmentVariable("JVLINK_STUB_DIR");
            basePath = Path.Combine(string.IsNullOrEmpty(dir) ? "." : dir, dataSpec + "_" + key);
            if (!File.Exists(basePath + ".txt")) return NoData;
            file = File.OpenRead(basePath + ".txt");
            part = 1;
            return 0;
        }

        // Hands back the next line, its line break included, as it stands in the file. At the end
        // of a file it opens the next part and reports the switch; 0 means all is read.
        public int JVGets(ref object buff, int size, ref string fileName)
        {
            var line = new MemoryStream();
            int b;
            while ((b = file.ReadByte()) >= 0)
            {
                line.WriteByte((byte)b);
                if (b == 10) break;
            }
            var next = basePath + "." + (part + 1) + ".txt";
            if (line.Length == 0 && File.Exists(next))
            {
                file.Dispose();
                file = File.OpenRead(next);
                part++;
                return FileSwitch;
            }
            buff = line.ToArray();
            fileName = Path.GetFileName(file.Name);
            return (int)line.Length;
        }

        public void JVClose()
        {
            if (file != null) file.Dispose();
            file = null;
        }
    }
}
