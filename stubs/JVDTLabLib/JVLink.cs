// Stand-in for the JV-Link COM library (JVDTLabLib), which is Windows-only and fed by a paid
// data service. Only the members OddsJvBridge calls are here. Records come from the file
// <Spec>_<Key>.txt in the folder named by JVLINK_STUB_DIR (the current folder when unset),
// one record a line; the settings dialog is not drawn.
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
        // -1 is "no data"; the other failures use codes the caller treats as errors.
        const int NoData = -1;
        const int BadArgument = -100;
        const int NotInitialised = -101;

        bool initialised;
        FileStream file;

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
            var path = Path.Combine(string.IsNullOrEmpty(dir) ? "." : dir, dataSpec + "_" + key + ".txt");
            if (!File.Exists(path)) return NoData;
            file = File.OpenRead(path);
            return 0;
        }

        // Hands back the next line, its line break included, as it stands in the file.
        public int JVGets(ref object buff, int size, ref string fileName)
        {
            var line = new MemoryStream();
            int b;
            while ((b = file.ReadByte()) >= 0)
            {
                line.WriteByte((byte)b);
                if (b == 10) break;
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
