using System;
using System.IO;
using System.Text;

namespace GardaTra.Setup {
    /// <summary>
    /// Writes and reads shell links (.lnk, the published Shell Link binary format) in managed code,
    /// without the shell's COM objects. A written link holds the header, a LinkInfo block with the
    /// target as local base path (ANSI and Unicode) and, when given, the arguments string.
    /// </summary>
    static class ShortcutManager {
        static readonly Guid LinkClsid = new Guid("00021401-0000-0000-C000-000000000046");
        const uint HasLinkTargetIdList = 0x1, HasLinkInfo = 0x2, HasName = 0x4, HasRelativePath = 0x8, HasWorkingDir = 0x10, HasArguments = 0x20, HasIconLocation = 0x40, IsUnicode = 0x80;

        /// <summary>
        /// Creates or overwrites the link and its parent folder.
        /// </summary>
        internal static void Link(string link, string target, string arguments) {
            Directory.CreateDirectory(Path.GetDirectoryName(link));
            byte[] ansi = Encoding.Default.GetBytes(target + "\0"), unicode = Encoding.Unicode.GetBytes(target + "\0");
            using (MemoryStream m = new MemoryStream()) using (BinaryWriter w = new BinaryWriter(m)) {
                uint flags = HasLinkInfo | IsUnicode | (string.IsNullOrEmpty(arguments) ? 0 : HasArguments);
                // Header: size, class id, flags, attributes (normal), three times, size, icon
                // index, show command (normal window), hot key and reserved fields.
                w.Write(0x4C); w.Write(LinkClsid.ToByteArray()); w.Write(flags); w.Write(0x80);
                w.Write(0L); w.Write(0L); w.Write(0L); w.Write(0); w.Write(0); w.Write(1); w.Write((ushort)0); w.Write((ushort)0); w.Write(0); w.Write(0);
                // LinkInfo with a 0x24-byte header: VolumeID (fixed drive, empty label), then the
                // ANSI base path, an empty common suffix, and both again in Unicode.
                const int header = 0x24, volume = 0x11;
                int basePath = header + volume, suffix = basePath + ansi.Length, baseUnicode = suffix + 1, suffixUnicode = baseUnicode + unicode.Length, size = suffixUnicode + 2;
                w.Write(size); w.Write(header); w.Write(1); w.Write(header); w.Write(basePath); w.Write(0); w.Write(suffix); w.Write(baseUnicode); w.Write(suffixUnicode);
                w.Write(volume); w.Write(3); w.Write(0); w.Write(0x10); w.Write((byte)0);
                w.Write(ansi); w.Write((byte)0); w.Write(unicode); w.Write((ushort)0);
                if (!string.IsNullOrEmpty(arguments)) { w.Write((ushort)arguments.Length); w.Write(Encoding.Unicode.GetBytes(arguments)); }
                w.Write(0); // terminal block
                w.Flush();
                File.WriteAllBytes(link, m.ToArray());
            }
        }

        /// <summary>
        /// A link is ours when it exists, reads as a shell link, points at target and carries
        /// exactly these arguments.
        /// </summary>
        internal static bool Owns(string link, string target, string arguments) {
            string t, a;
            return File.Exists(link) && Read(link, out t, out a) && FileOps.Same(t, target) && string.Equals(a, arguments ?? "", StringComparison.Ordinal);
        }

        /// <summary>
        /// Reads the target (LinkInfo local base path plus common suffix) and the arguments of a
        /// link of at most 1 MiB; false when the file is not a readable shell link.
        /// </summary>
        static bool Read(string link, out string target, out string arguments) {
            target = null; arguments = "";
            if (new FileInfo(link).Length > 1048576) return false;
            byte[] data = File.ReadAllBytes(link);
            try {
                using (BinaryReader r = new BinaryReader(new MemoryStream(data))) {
                    if (r.ReadInt32() != 0x4C || new Guid(r.ReadBytes(16)) != LinkClsid) return false;
                    uint flags = r.ReadUInt32();
                    r.BaseStream.Position = 0x4C;
                    if ((flags & HasLinkTargetIdList) != 0) r.BaseStream.Position += r.ReadUInt16();
                    if ((flags & HasLinkInfo) != 0) {
                        int start = (int)r.BaseStream.Position, size = r.ReadInt32(), header = r.ReadInt32(), infoFlags = r.ReadInt32();
                        r.ReadInt32(); int basePath = r.ReadInt32(); r.ReadInt32(); int suffix = r.ReadInt32();
                        int baseUnicode = header >= 0x24 ? r.ReadInt32() : 0, suffixUnicode = header >= 0x24 ? r.ReadInt32() : 0;
                        if ((infoFlags & 1) != 0)
                            target = baseUnicode != 0 ? Unicode(data, start + baseUnicode) + Unicode(data, start + suffixUnicode) : Ansi(data, start + basePath) + Ansi(data, start + suffix);
                        r.BaseStream.Position = start + size;
                    }
                    bool unicode = (flags & IsUnicode) != 0;
                    foreach (uint f in new[] { HasName, HasRelativePath, HasWorkingDir, HasArguments, HasIconLocation }) {
                        if ((flags & f) == 0) continue;
                        int count = r.ReadUInt16();
                        byte[] text = r.ReadBytes(unicode ? count * 2 : count);
                        if (text.Length != (unicode ? count * 2 : count)) return false;
                        if (f == HasArguments) arguments = (unicode ? Encoding.Unicode : Encoding.Default).GetString(text);
                    }
                    return target != null;
                }
            } catch (EndOfStreamException) { return false; } catch (ArgumentException) { return false; } catch (IndexOutOfRangeException) { return false; }
        }
        static string Ansi(byte[] data, int offset) { int end = Array.IndexOf(data, (byte)0, offset); return Encoding.Default.GetString(data, offset, end - offset); }
        static string Unicode(byte[] data, int offset) { int end = offset; while (data[end] != 0 || data[end + 1] != 0) end += 2; return Encoding.Unicode.GetString(data, offset, end - offset); }
    }
}
