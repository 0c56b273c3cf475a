/*
 * Keeps a game installation in step with a signed remote catalog. Update loads a cache of
 * already-verified file hashes, then Install fetches and parses the catalog, rejects older or
 * reused versions, and finds entries whose files fail size or SHA-256 checks. Missing files are
 * downloaded into a staging folder, resuming where possible, and moved into place. Old packages
 * are moved aside, the whole install is verified again, and the catalog and signature are stored
 * as the local receipt. If the game is running, or the first move is refused, Defer keeps the
 * previous verified catalog; the hash cache is saved in a finally block either way.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Launcher
{
    /// <summary>
    /// Thrown by Defer when an update cannot be postponed safely: there is no local receipt, or the
    /// old install no longer verifies. The user is then asked to close the game.
    /// </summary>
    internal class JogoAbertoException : UpdateException
    {
        public JogoAbertoException() : base("Feche o jogo que esta aberto para instalar a atualizacao.")
        {
        }
    }

    internal static class CofreUpdater
    {
        internal static readonly Uri ProductionFeed = new Uri("https://updates.example/Launcher/cofre/pc/");
        /// <summary>
        /// Upper bound on any entry's signed size; Parse rejects larger sizes.
        /// </summary>
        private const long MaximumFile = 34359738368L;
        /// <summary>
        /// Maps a full file path to "stamp|hash" for files already hashed. It is shared static
        /// state that LoadKnown fills and Matches reads and extends; keys ignore case, as Windows
        /// paths do.
        /// </summary>
        private static readonly Dictionary<string, string> Known = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Only lowercase hex is accepted, so catalog hashes and launcher hashes must be lowercase
        /// to match.
        /// </summary>
        private static readonly Regex HashPattern = new Regex("^[a-f0-9]{64}$");
        /// <summary>
        /// Exact-case list of the only names Parse accepts besides packages, contexts, game.exe and
        /// DLLs.
        /// </summary>
        private static readonly HashSet<string> OwnershipFiles = new HashSet<string>(StringComparer.Ordinal)
        {
            "ownership/Noezinhos.json.sig.txt",
            "ownership/Noezinhos.json",
            "ownership/Noezinhos.sig.txt",
            "ownership/PublicKey.xml",
            "ownership/Assets-PC.json",
            "ownership/Assets-PC.json.sig.txt",
            "ownership/Assets-WEB.json",
            "ownership/Assets-WEB.json.sig.txt",
            "ownership/Noezinhos.rgp"
        };
        /// <summary>
        /// Set when Matches records a new verified stamp; SaveKnown writes nothing while it is
        /// false.
        /// </summary>
        private static bool knownDirty;
        /// <summary>
        /// Optional callback for hashing progress. It is called only for entries of 64 × 1048576
        /// bytes or more, with a percent from 0 to 100 and the entry name.
        /// </summary>
        internal static Action<int, string> Verifying;

        /// <summary>
        /// One signed catalog file: a relative forward-slash name, a lowercase hex SHA-256, and the
        /// exact size in bytes.
        /// </summary>
        internal sealed class Entry
        {
            public String Name;
            public String Hash;
            public Int64 Size;
        }

        /// <summary>
        /// OriginalVersion equals Version unless a format 3 catalog supplies origemVersao, and only
        /// Defer sets PendingVersion. Xml and Signature keep the raw bytes so the receipt can be
        /// written unchanged and compared byte for byte. AcceptedLaunchers starts with
        /// LauncherHash.
        /// </summary>
        internal sealed class Catalog
        {
            public Int64 Version;
            public Int64 OriginalVersion;
            public Int64 PendingVersion;
            public Int32 Format;
            public String LauncherHash;
            public Byte[] Xml;
            public Byte[] Signature;
            public List<String> AcceptedLaunchers = new List<String>();
            public List<Entry> Entries = new List<Entry>();
        }

        internal static Uri ConfiguredFeed
        {
            get
            {
                string variable = Environment.GetEnvironmentVariable("COFRE_LAB_FEED");
                if (String.IsNullOrEmpty(variable)) return ProductionFeed;
                Uri result;
                if (!Uri.TryCreate(variable, UriKind.Absolute, out result) || result.Scheme != "http" ||
                    !result.IsLoopback || !result.AbsoluteUri.EndsWith("/"))
                    throw new UpdateException("Feed de laboratorio deve ser loopback.");
                return result;
            }
        }

        /// <summary>
        /// Used only by AtomicMove, with MOVEFILE_REPLACE_EXISTING (1) and MOVEFILE_WRITE_THROUGH
        /// (8).
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern Boolean MoveFileEx(String source, String destination, Int32 flags);

        /// <summary>
        /// Mirrors the Win32 BY_HANDLE_FILE_INFORMATION layout; the field order must stay as it is
        /// for marshalling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FileInformation
        {
            public UInt32 Attributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME Created;
            public System.Runtime.InteropServices.ComTypes.FILETIME Accessed;
            public System.Runtime.InteropServices.ComTypes.FILETIME Written;
            public UInt32 Volume;
            public UInt32 SizeHigh;
            public UInt32 SizeLow;
            public UInt32 Links;
            public UInt32 IndexHigh;
            public UInt32 IndexLow;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle file, out FileInformation info);

        /// <summary>
        /// Builds a fingerprint from volume serial, file index, size and last-write time, joined by
        /// colons. Matches compares fingerprints taken before and after hashing to decide whether a
        /// cached hash still applies. The file is opened with full sharing so it can be stamped
        /// while another process writes it. The method returns null if the Win32 call fails.
        /// </summary>
        private static String Stamp(String path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            {
                FileInformation info;
                if (!GetFileInformationByHandle(stream.SafeFileHandle, out info)) return null;
                return info.Volume + ":" + info.IndexHigh + ":" + info.IndexLow + ":" + info.SizeHigh + ":" + info.SizeLow + ":" +
                    ((UInt32)info.Written.dwHighDateTime) + ":" + ((UInt32)info.Written.dwLowDateTime);
            }
        }

        /// <summary>
        /// Rows are "path&lt;TAB&gt;value". Rows with no tab, or a tab at position 0, are skipped,
        /// and a later duplicate path overwrites an earlier one. A missing file or one over 1048576
        /// bytes leaves the cache empty, and so does any read error, so every file is hashed again.
        /// </summary>
        private static void LoadKnown(String root)
        {
            Known.Clear();
            knownDirty = false;
            try
            {
                String file = SafePath(root, "game/update/cofre-hashes.txt");
                if (!File.Exists(file) || new FileInfo(file).Length > 1048576L) return;
                foreach (String row in File.ReadAllLines(file, Encoding.UTF8))
                {
                    Int32 split = row.IndexOf('\t');
                    if (split > 0) Known[row.Substring(0, split)] = row.Substring(split + 1);
                }
            }
            catch (Exception) { Known.Clear(); }
        }

        /// <summary>
        /// Drops entries whose files no longer exist. The rest is written to a .part file, flushed,
        /// and moved over the cache atomically. Any failure is swallowed, which leaves knownDirty
        /// set and the old cache file in place.
        /// </summary>
        private static void SaveKnown(String root)
        {
            if (!knownDirty) return;
            try
            {
                String temporary = SafePath(root, "game/update/cofre-hashes.txt.part");
                Byte[] data = Encoding.UTF8.GetBytes(String.Join("\r\n", Known.Where(k => File.Exists(k.Key)).Select(k => k.Key + "\t" + k.Value)));
                using (FileStream output = Writable(root, temporary))
                {
                    output.SetLength(0L);
                    output.Write(data, 0, data.Length);
                    output.Flush(true);
                }
                AtomicMove(root, temporary, SafePath(root, "game/update/cofre-hashes.txt"));
                knownDirty = false;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Hashes the running launcher's file under root and compares it exactly with each accepted
        /// hash. Atualizador.Sha256Hex must therefore produce lowercase hex for any match.
        /// </summary>
        private static Boolean LauncherAccepted(String root, Catalog catalog)
        {
            String own = Atualizador.Sha256Hex(SafePath(root, OwnLauncherName(root)));
            return catalog.AcceptedLaunchers.Any(h => h == own);
        }

        /// <summary>
        /// Uses the running executable's name only if it sits directly in the installation folder
        /// and ends in .exe. Otherwise, including on any exception, the default name is returned.
        /// </summary>
        internal static String OwnLauncherName(String root)
        {
            try
            {
                String executable = Path.GetFullPath(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
                if (String.Equals(Path.GetDirectoryName(executable).TrimEnd(Path.DirectorySeparatorChar), BasePath(root), StringComparison.OrdinalIgnoreCase) &&
                    File.Exists(executable) && executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    return Path.GetFileName(executable);
            }
            catch (Exception) { }
            return "Launcher.exe";
        }

        /// <summary>
        /// path must already be a full path under root, because the base prefix and separator are
        /// cut off to re-check it with SafePath. The file is opened exclusively without truncation,
        /// so callers set the length themselves. Files with more than one hard link, or that are
        /// reparse points, are refused, and the stream is disposed before throwing.
        /// </summary>
        private static FileStream Writable(String root, String path)
        {
            SafePath(root, path.Substring(BasePath(root).Length + 1));
            FileStream stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
            FileInformation info;
            if (!GetFileInformationByHandle(stream.SafeFileHandle, out info) || info.Links != 1U || (info.Attributes & (UInt32)FileAttributes.ReparsePoint) != 0U)
            {
                stream.Dispose();
                throw new UpdateException("Arquivo de staging com link invalido.");
            }
            return stream;
        }

        private static String BasePath(String root)
        {
            return Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// The prefix check includes the separator, so a base of C:\Game rejects C:\Game2\x, and
        /// relative paths such as "../x" or "" fail. Each existing ancestor from the target up to,
        /// but not including, the base must not be a reparse point. The base folder itself is not
        /// checked.
        /// </summary>
        internal static String SafePath(String root, String relative)
        {
            String basePath = BasePath(root);
            String full = Path.GetFullPath(Path.Combine(basePath, relative));
            if (!full.StartsWith(basePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new UpdateException("Caminho fora da instalacao.");
            for (String item = full; !String.IsNullOrEmpty(item) && item.Length > basePath.Length; item = Path.GetDirectoryName(item))
            {
                if ((File.Exists(item) || Directory.Exists(item)) && (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                    throw new UpdateException("Link ou junction na instalacao: " + item);
            }
            return full;
        }

        /// <summary>
        /// Requires exactly one child with this name, holding text only; zero, duplicates or nested
        /// elements throw.
        /// </summary>
        private static String Text(XElement el, String name)
        {
            XElement[] found = el.Elements(name).ToArray();
            if (found.Length != 1 || found[0].HasElements) throw new UpdateException("Campo do catalogo invalido: " + name);
            return found[0].Value;
        }

        /// <summary>
        /// Sizes are bounded before the signature is checked by Atualizador.LerManifestoVerificado.
        /// versao is parsed with NumberStyles.None, so signs, spaces and separators are rejected,
        /// and it must be at least 1.
        /// </summary>
        internal static Catalog Parse(Byte[] xml, Byte[] signature)
        {
            if (xml.Length > 1048576 || signature.Length > 1024) throw new UpdateException("Catalogo muito grande.");
            XDocument document = Atualizador.LerManifestoVerificado(xml, signature);
            XElement root = document.Root;
            Int64 version;
            if (root == null || root.Name != "cofre" || (String)root.Attribute("plataforma") != "pc" ||
                (String)root.Attribute("schema") != "1" || !Int64.TryParse((String)root.Attribute("versao"), NumberStyles.None, CultureInfo.InvariantCulture, out version) || version < 1L)
                throw new UpdateException("Catalogo PC invalido.");
            String launcher = (String)root.Attribute("launcherSha256");
            if (launcher == null || !HashPattern.IsMatch(launcher)) throw new UpdateException("Launcher sem hash assinado.");
            // Format 2 is the default. Format 3 applies only when formatoRgp is "3", and then
            // origemVersao must lie between 1 and Int32.MaxValue.
            Int64 originalVersion = version;
            Int32 format = 2;
            if (root.Attribute("formatoRgp") != null)
            {
                if ((String)root.Attribute("formatoRgp") != "3" ||
                    !Int64.TryParse((String)root.Attribute("origemVersao"), out originalVersion) || originalVersion < 1L || originalVersion > Int32.MaxValue)
                    throw new UpdateException("Versao de origem ou formato invalido.");
                format = 3;
            }
            Catalog catalog = new Catalog { Version = version, OriginalVersion = originalVersion, Format = format, LauncherHash = launcher, Xml = xml, Signature = signature };
            catalog.AcceptedLaunchers.Add(launcher);
            // The count check runs before each add, so at most 8 hashes are allowed including
            // launcherSha256. Seven extra hashes pass, and an eighth throws.
            String accepted = (String)root.Attribute("launchersAceitos");
            if (accepted != null)
                foreach (String hash in accepted.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!HashPattern.IsMatch(hash) || catalog.AcceptedLaunchers.Count >= 8) throw new UpdateException("Launcher aceito invalido.");
                    catalog.AcceptedLaunchers.Add(hash);
                }
            // Names are unique ignoring case, but OwnershipFiles matches exact case, so an
            // ownership name differing only in case is rejected.
            HashSet<String> names = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
            foreach (XElement item in root.Elements())
            {
                if (item.Name != "arquivo" || item.Elements().Count() != 3)
                    throw new UpdateException("Entrada desconhecida no catalogo.");
                String name = Text(item, "nome");
                String hash = Text(item, "sha256");
                // A package is nine digits, such as pack/000000001.rgp. Context files (.ctx,
                // .boot) are allowed only in format 3. Payload is game.exe or a dotted DLL name
                // with no folder.
                Boolean package = Regex.IsMatch(name, "^pack/[0-9]{9}\\.rgp$");
                Int64 size;
                Boolean context = format == 3 && Regex.IsMatch(name, "^pack/[0-9]{9}\\.rgp\\.(?:ctx|boot)$");
                Boolean payload = name == "game.exe" || Regex.IsMatch(name, "^[A-Za-z0-9_-]+(?:\\.[A-Za-z0-9_-]+)*\\.dll$");
                // Checking the count before adding caps the catalog at 4096 entries; each size
                // must be between 1 and MaximumFile.
                if ((!package && !context && !payload && !OwnershipFiles.Contains(name)) || !names.Add(name) || !HashPattern.IsMatch(hash) ||
                    !Int64.TryParse(Text(item, "tamanho"), NumberStyles.None, CultureInfo.InvariantCulture, out size) ||
                    size < 1L || size > MaximumFile || catalog.Entries.Count >= 4096)
                    throw new UpdateException("Arquivo invalido no catalogo assinado.");
                // A .ctx file must be exactly 64 bytes and a .boot file exactly 32.
                if (context && (name.EndsWith(".ctx") ? size != 64L : size != 32L)) throw new UpdateException("Contexto de pacote invalido.");
                catalog.Entries.Add(new Entry { Name = name, Hash = hash, Size = size });
            }
            if (!names.Contains("game.exe") || !catalog.Entries.Any(e => e.Name.StartsWith("pack/")))
                throw new UpdateException("Catalogo incompleto.");
            // In format 3, at least one package must lack a .boot file, every package needs a
            // .ctx, and every context needs its package. For example, pack/000000001.rgp.ctx is
            // cut at its last '.' to give pack/000000001.rgp.
            if (format == 3)
            {
                Entry[] packages = catalog.Entries.Where(e => Regex.IsMatch(e.Name, "^pack/[0-9]{9}\\.rgp$")).ToArray();
                if (packages.Length == 0 || packages.All(e => names.Contains(e.Name + ".boot"))) throw new UpdateException("Catalogo sem gameplay autenticado.");
                foreach (Entry package in packages) if (!names.Contains(package.Name + ".ctx")) throw new UpdateException("Pacote sem contexto.");
                foreach (Entry item in catalog.Entries.Where(e => e.Name.EndsWith(".ctx") || e.Name.EndsWith(".boot")))
                    if (!names.Contains(item.Name.Substring(0, item.Name.LastIndexOf('.'))))
                        throw new UpdateException("Contexto sem pacote.");
            }
            return catalog;
        }

        /// <summary>
        /// The feed must be https, or http only on loopback. It must end in "/" so that new
        /// Uri(feed, file) appends the file instead of replacing the last path segment. Redirects,
        /// proxy and decompression are disabled, so received byte counts match the signed sizes.
        /// </summary>
        internal static HttpWebRequest Request(Uri feed, String file)
        {
            if (!feed.AbsoluteUri.EndsWith("/") || (feed.Scheme != "https" && (feed.Scheme != "http" || !feed.IsLoopback)))
                throw new UpdateException("Endpoint de atualizacao invalido.");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(feed, file));
            request.AllowAutoRedirect = false;
            request.Proxy = null;
            request.Timeout = 60000;
            request.ReadWriteTimeout = 60000;
            request.AutomaticDecompression = DecompressionMethods.None;
            request.UserAgent = "SyteTec-Cofre/1";
            return request;
        }

        /// <summary>
        /// A ContentLength of -1 (unknown) passes the header check, so the limit is also enforced
        /// while reading. Any non-200 status throws.
        /// </summary>
        internal static Byte[] DownloadBytes(Uri feed, String file, Int32 maximum)
        {
            using (HttpWebResponse response = (HttpWebResponse)Request(feed, file).GetResponse())
            using (Stream source = response.GetResponseStream())
            using (MemoryStream target = new MemoryStream())
            {
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > maximum)
                    throw new UpdateException("Resposta de catalogo invalida.");
                Byte[] buffer = new Byte[8192];
                Int32 read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (target.Length + read > maximum) throw new UpdateException("Catalogo excede limite.");
                    target.Write(buffer, 0, read);
                }
                return target.ToArray();
            }
        }

        /// <summary>
        /// A size mismatch fails at once. If the current stamp plus this hash is cached, the file
        /// passes without reading. Otherwise it is hashed in 1048576-byte chunks. For a 200 ×
        /// 1048576-byte file, progress after 50 × 1048576 bytes is 25. The result is cached only if
        /// the stamp is the same after hashing, so a file changed during the read is not recorded.
        /// </summary>
        private static Boolean Matches(String path, Entry entry)
        {
            if (!File.Exists(path) || new FileInfo(path).Length != entry.Size) return false;
            String full = Path.GetFullPath(path);
            String stamp = Stamp(full);
            String known;
            if (stamp != null && Known.TryGetValue(full, out known) && known == stamp + "|" + entry.Hash) return true;
            Boolean reported = Verifying != null && entry.Size >= 64L * 1048576L;
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576, FileOptions.SequentialScan))
            using (SHA256 sha = SHA256.Create())
            {
                Byte[] buffer = new Byte[1048576];
                Int64 total = 0;
                Int32 read;
                Int32 last = -1;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    sha.TransformBlock(buffer, 0, read, null, 0);
                    total += read;
                    Int32 percent = (Int32)(total * 100L / entry.Size);
                    if (reported && percent != last) { last = percent; Verifying(percent, entry.Name); }
                }
                sha.TransformFinalBlock(buffer, 0, 0);
                Byte[] hash = sha.Hash;
                Int32 diff = 0;
                // Compares the digest with the expected hex two characters per byte, OR-ing every
                // difference so all 32 bytes are always examined.
                for (Int32 i = 0; i < hash.Length; i++) diff |= hash[i] ^ Byte.Parse(entry.Hash.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                if (diff != 0) return false;
            }
            if (stamp != null && stamp == Stamp(full)) { Known[full] = stamp + "|" + entry.Hash; knownDirty = true; }
            return true;
        }

        /// <summary>
        /// Both paths must be full paths under root. On failure, the Win32 error code is kept in
        /// the exception so Install can tell locking errors apart.
        /// </summary>
        private static void AtomicMove(String root, String source, String target)
        {
            SafePath(root, source.Substring(BasePath(root).Length + 1));
            SafePath(root, target.Substring(BasePath(root).Length + 1));
            if (!MoveFileEx(source, target, 1 | 8))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Nao foi possivel instalar arquivo verificado.");
        }

        /// <summary>
        /// The existing .part length is the resume offset. A full-length part that hashes correctly
        /// is reused; otherwise the download restarts from 0. A 200 reply to a Range request also
        /// restarts from 0. For a 1000-byte entry with 400 bytes on disk, the reply must be 206
        /// with "bytes 400-999/1000" and a Content-Length of 600.
        /// </summary>
        internal static void Download(Uri feed, String root, Entry entry, String partial, Action<Int32, String> progress)
        {
            SafePath(root, partial.Substring(BasePath(root).Length + 1));
            Int64 offset = File.Exists(partial) ? new FileInfo(partial).Length : 0;
            if (offset > entry.Size) throw new UpdateException("Download parcial excede tamanho assinado.");
            if (offset == entry.Size)
            {
                if (Matches(partial, entry)) return;
                offset = 0;
            }
            HttpWebRequest request = Request(feed, entry.Name);
            if (offset > 0) request.AddRange(offset);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                if (offset > 0 && response.StatusCode == HttpStatusCode.OK) offset = 0;
                else if (offset > 0)
                {
                    Match range = Regex.Match(response.Headers["Content-Range"] ?? "", "^bytes ([0-9]+)-([0-9]+)/([0-9]+)$");
                    if (response.StatusCode != HttpStatusCode.PartialContent || !range.Success || range.Groups[1].Value != offset.ToString(CultureInfo.InvariantCulture) ||
                        range.Groups[2].Value != (entry.Size - 1L).ToString(CultureInfo.InvariantCulture) || range.Groups[3].Value != entry.Size.ToString(CultureInfo.InvariantCulture))
                        throw new UpdateException("Retomada de download invalida.");
                }
                else if (response.StatusCode != HttpStatusCode.OK) throw new UpdateException("Resposta de pacote invalida.");
                if (response.ContentLength >= 0 && response.ContentLength != entry.Size - offset) throw new UpdateException("Tamanho de download invalido.");
                // The staging path is checked again just before opening, after the network wait.
                SafePath(root, partial.Substring(BasePath(root).Length + 1));
                using (Stream source = response.GetResponseStream())
                using (FileStream output = Writable(root, partial))
                {
                    // Truncates to offset, so a restart from 0 overwrites the whole part and
                    // leftover bytes beyond offset are dropped.
                    output.SetLength(offset);
                    output.Position = offset;
                    Byte[] buffer = new Byte[1048576];
                    Int32 read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if (output.Position + read > entry.Size) throw new UpdateException("Pacote excede tamanho assinado.");
                        output.Write(buffer, 0, read);
                        if (progress != null) progress((Int32)(output.Position * 100L / entry.Size), entry.Name);
                    }
                    if (output.Position != entry.Size) throw new UpdateException("Download interrompido.");
                    output.Flush(true);
                }
            }
            // A completed file that fails the hash is deleted, so the next run starts fresh
            // instead of resuming corrupt data.
            if (!Matches(partial, entry)) { File.Delete(partial); throw new UpdateException("SHA256 do download nao confere."); }
        }

        /// <summary>
        /// Returns null unless both receipt files exist. The signature file holds base64 text, and
        /// Parse checks the signature again on every load.
        /// </summary>
        internal static Catalog LoadLocal(String root)
        {
            String xmlPath = SafePath(root, "game/update/cofre-local.xml");
            String signaturePath = SafePath(root, "game/update/cofre-local.sig.txt");
            if (!File.Exists(xmlPath) || !File.Exists(signaturePath)) return null;
            if (new FileInfo(xmlPath).Length > 1048576L || new FileInfo(signaturePath).Length > 4096L) throw new UpdateException("Recibo local invalido.");
            return Parse(File.ReadAllBytes(xmlPath), Convert.FromBase64String(File.ReadAllText(signaturePath).Trim()));
        }

        /// <summary>
        /// Every entry must match, and each file in pack named *.rgp* (packages and their contexts)
        /// must be listed by name. The launcher must be accepted unless verifyLauncher is false,
        /// and a .cofre-dev marker in the root fails the check.
        /// </summary>
        internal static void VerifyInstalled(String root, Catalog catalog, Boolean verifyLauncher = true)
        {
            foreach (Entry entry in catalog.Entries)
                if (!Matches(SafePath(root, entry.Name), entry)) throw new UpdateException("Arquivo instalado nao confere: " + entry.Name);
            String packages = SafePath(root, "pack");
            HashSet<String> expected = new HashSet<String>(catalog.Entries.Where(e => e.Name.StartsWith("pack/")).Select(e => Path.GetFileName(e.Name)), StringComparer.OrdinalIgnoreCase);
            foreach (String file in Directory.GetFiles(packages, "*.rgp*"))
                if (!expected.Contains(Path.GetFileName(file))) throw new UpdateException("Pacote fora do catalogo assinado.");
            if (verifyLauncher && !LauncherAccepted(root, catalog)) throw new UpdateException("Launcher instalado nao confere.");
            if (File.Exists(SafePath(root, ".cofre-dev"))) throw new UpdateException("Modo de desenvolvimento nao permitido nesta distribuicao.");
        }

        /// <summary>
        /// Normalises root, creates the pack and update folders, and loads the hash cache before
        /// Install uses Matches. The cache is saved even when Install throws.
        /// </summary>
        internal static Catalog Update(String root, Uri feed, Action<Int32, String> progress, Boolean verifyLauncher = true)
        {
            root = BasePath(root);
            SafePath(root, "pack");
            SafePath(root, "game/update");
            Directory.CreateDirectory(SafePath(root, "pack"));
            Directory.CreateDirectory(SafePath(root, "game/update"));
            LoadKnown(root);
            try { return Install(root, feed, progress, verifyLauncher); }
            finally { SaveKnown(root); }
        }

        /// <summary>
        /// Keeps the previous catalog only if it still fully verifies, and marks it with the
        /// pending version. Any verification error is replaced by JogoAbertoException.
        /// </summary>
        private static Catalog Defer(String root, Catalog old, Catalog next, Boolean verifyLauncher)
        {
            if (old == null) throw new JogoAbertoException();
            try { VerifyInstalled(root, old, verifyLauncher); }
            catch (Exception) { throw new JogoAbertoException(); }
            old.PendingVersion = next.OriginalVersion;
            return old;
        }

        private static Catalog Install(String root, Uri feed, Action<Int32, String> progress, Boolean verifyLauncher)
        {
            Catalog local = LoadLocal(root);
            Catalog catalog;
            // Any failure to download, decode or verify the remote catalog falls back to the local
            // receipt after verifying it. The original exception is rethrown only when there is no
            // receipt.
            try { catalog = Parse(DownloadBytes(feed, "Cofre-PC.xml", 1048576), Convert.FromBase64String(Encoding.ASCII.GetString(DownloadBytes(feed, "Cofre-PC.sig.txt", 4096)).Trim())); }
            catch (Exception)
            {
                if (local == null) throw;
                VerifyInstalled(root, local, verifyLauncher);
                return local;
            }
            // A lower version is refused. An equal version must have byte-identical XML, so a
            // re-signed catalog cannot reuse a version number.
            if (local != null && (catalog.Version < local.Version || (catalog.Version == local.Version && !catalog.Xml.SequenceEqual(local.Xml))))
                throw new UpdateException("Catalogo regressivo ou versao reutilizada.");
            if (verifyLauncher && !LauncherAccepted(root, catalog))
                throw new UpdateException("Esta atualizacao exige outro launcher.");
            List<Entry> missing = catalog.Entries.Where(entry => !Matches(SafePath(root, entry.Name), entry)).ToList();
            HashSet<String> current = new HashSet<String>(catalog.Entries.Select(e => e.Name), StringComparer.OrdinalIgnoreCase);
            // True when the receipt lists a package that the new catalog drops and that still
            // exists on disk, which needs a retirement move.
            Boolean staleObsolete = local != null && local.Entries.Any(e => e.Name.StartsWith("pack/") && !current.Contains(e.Name) && File.Exists(SafePath(root, e.Name)));
            // Any change while game processes run is postponed through Defer instead of touching
            // files in use.
            if ((missing.Count > 0 || staleObsolete) && Atualizador.ProcessosDoJogo(root).Count > 0)
                return Defer(root, local, catalog, verifyLauncher);
            Directory.CreateDirectory(SafePath(root, "game/update/cofre-staging"));
            Dictionary<Entry, String> staged = new Dictionary<Entry, String>();
            foreach (Entry entry in missing)
            {
                // Staging files are named by hash, so a later run resumes the same .part for the
                // same content.
                String partial = SafePath(root, "game/update/cofre-staging/" + entry.Hash + ".part");
                Download(feed, root, entry, partial, progress);
                staged.Add(entry, partial);
            }
            // Counts completed moves. Access denied (5) or sharing violation (32) defers only when
            // nothing has moved yet; after that the error is rethrown, because the install is
            // partly replaced.
            Int32 installed = 0;
            foreach (KeyValuePair<Entry, String> item in staged)
            {
                String target = SafePath(root, item.Key.Name);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // A cache entry recorded for the staging path is moved to the target path key, so
                // the next Matches can reuse it if the stamp still fits.
                String known; Boolean inherited = Known.TryGetValue(Path.GetFullPath(item.Value), out known);
                try { AtomicMove(root, item.Value, target); }
                catch (Win32Exception ex)
                {
                    if (installed == 0 && (ex.NativeErrorCode == 5 || ex.NativeErrorCode == 32)) return Defer(root, local, catalog, verifyLauncher);
                    throw;
                }
                installed++;
                if (inherited) { Known.Remove(Path.GetFullPath(item.Value)); Known[Path.GetFullPath(target)] = known; }
            }
            // Dropped packages are hashed against the old receipt first, and a mismatch aborts.
            // Matching files are moved into staging as .retired files named by hash.
            if (local != null)
            {
                foreach (Entry old in local.Entries.Where(e => e.Name.StartsWith("pack/") && !current.Contains(e.Name)))
                {
                    String oldPath = SafePath(root, old.Name);
                    if (File.Exists(oldPath))
                    {
                        if (!Matches(oldPath, old)) throw new UpdateException("Pacote antigo adulterado.");
                        String retired = SafePath(root, "game/update/cofre-staging/" + old.Hash + ".retired");
                        AtomicMove(root, oldPath, retired);
                    }
                }
            }
            // The whole install is verified before the receipt is written, so a receipt is stored
            // only for a state that passed.
            VerifyInstalled(root, catalog, verifyLauncher);
            String tmpXml = SafePath(root, "game/update/cofre-local.xml.part");
            String tmpSig = SafePath(root, "game/update/cofre-local.sig.txt.part");
            // Both receipt files are fully written and flushed as .part files before either is
            // moved into place; the signature is moved first, then the XML.
            using (FileStream output = Writable(root, tmpXml)) { output.SetLength(0L); output.Write(catalog.Xml, 0, catalog.Xml.Length); output.Flush(true); }
            Byte[] signature = Encoding.ASCII.GetBytes(Convert.ToBase64String(catalog.Signature));
            using (FileStream output = Writable(root, tmpSig)) { output.SetLength(0L); output.Write(signature, 0, signature.Length); output.Flush(true); }
            AtomicMove(root, tmpSig, SafePath(root, "game/update/cofre-local.sig.txt"));
            AtomicMove(root, tmpXml, SafePath(root, "game/update/cofre-local.xml"));
            return catalog;
        }
    }
}
