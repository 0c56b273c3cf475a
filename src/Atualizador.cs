/*
 * Verifies RSA-signed manifests, fetches and unpacks a replacement launcher and starts it, and
 * finds, raises, starts or kills game.exe processes. Manifest and signature come from the URL two
 * levels above the cofre feed. LerManifestoVerificado checks the signature before the XML is
 * parsed. HashConfere and NomeZipLauncherSeguro check the hash and name that the manifest gives.
 * PrepararTrocaDoLauncher returns the folder that DispararTroca starts the new Launcher.exe from,
 * and a marker file under game/update counts swap attempts per version. Game processes are matched
 * by the full path of their executable, and window checks use user32 window enumeration.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Launcher
{
    /// <summary>O que o launcher faz fora da janela: assinatura, troca do launcher e o processo do jogo.</summary>
    static class Atualizador
    {
        public const int LauncherVersion = 19;

        /* chave publica do publicador: so ele assina o catalogo e o manifesto
           (aqui o par de laboratorio; uma release embute a chave do publicador) */
        private const string ChavePublica = "<RSAKeyValue><Modulus>p3pFaXnZNBf6RCghyWvTrxsdb5Oqkp9VsGQuyCwrdCDW0adOMHYo9MCOUpLsra2PCr1FzYwPaE3FMvSCANzKDhOY6ogWqoIOMHOJCv9l7DXsT6XseQ1kRPIMXO/5BESd9qYrDEE96jI73U+3A2XGRbM/hAi+HRfHtMsbGhz3Ruoetii+2rPR5/WWx4Vm2ZTrDmpJWhCrLzs45ffjQlW0Be0h/bdnhDbfYBrwEndIaoTjRO46jTGaLVwutxA9rx5z6vRwkX59MYemW0SStZf5v9zfMORoaGQDfGRztfkHapHzxMPQrTV5hdQix3exfozlpctiU6go0KtmGmwvzeNCXw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Caps the launcher zip at 64 MiB (64 × 1,048,576 = 67,108,864 bytes). The cap applies
        /// both to the declared Content-Length and to the bytes actually written.
        /// </summary>
        private const long MaximoZip = 64L * 1048576L;

        /* o servidor do launcher fica ao lado do feed do cofre: https://updates.example/Launcher/ */
        private static Uri Servidor
        {
            // Relative resolution against the feed URI drops its last two path segments, so a feed
            // path /a/b/c/ yields /a/. A feed without a trailing slash loses its final segment
            // first.
            get { return new Uri(CofreUpdater.ProductionFeed, "../../"); }
        }

        /* -------- assinatura -------- */

        public static XDocument LerManifestoVerificado(Byte[] xml, Byte[] assinatura)
        {
            bool confere;
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(ChavePublica);
                // VerifyData hashes the exact bytes with SHA-256 and checks the signature against
                // the embedded public key. A null signature, or one that makes the provider throw,
                // counts as a mismatch instead of escaping as a different exception.
                try { confere = assinatura != null && rsa.VerifyData(xml, "SHA256", assinatura); }
                catch (CryptographicException) { confere = false; }
            }
            // The signature is checked on the raw bytes before any parsing, so a document that
            // fails it never reaches the XML reader.
            if (!confere)
                throw new UpdateException("Assinatura do manifesto nao confere.");
            // With DTDs prohibited, a DOCTYPE makes the reader throw. The null resolver keeps the
            // reader from loading anything external.
            var leitura = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (XmlReader leitor = XmlReader.Create(new MemoryStream(xml), leitura))
                return XDocument.Load(leitor);
        }

        public static String Sha256Hex(String caminho)
        {
            // Streams the file through SHA-256 and returns 64 lowercase hex digits. A missing file
            // throws from File.OpenRead.
            using (FileStream arquivo = File.OpenRead(caminho))
            using (SHA256 sha = SHA256.Create())
                return String.Concat(sha.ComputeHash(arquivo).Select(b => b.ToString("x2")));
        }

        public static Boolean HashConfere(String sha256, String caminho)
        {
            // The ordinal comparison ignores case, so an uppercase expected hash still matches the
            // lowercase digest. A null expected hash gives false.
            return String.Equals(Sha256Hex(caminho), sha256, StringComparison.OrdinalIgnoreCase);
        }

        /* -------- troca do launcher -------- */

        public static Byte[] BaixarManifesto()
        {
            return CofreUpdater.DownloadBytes(Servidor, "manifesto.xml", 1048576);
        }

        public static Byte[] BaixarAssinatura()
        {
            // The .sig.txt is base64 text. It is read as ASCII, trimmed of surrounding whitespace
            // such as a final newline, then decoded. Malformed base64 throws FormatException here
            // rather than reaching the verification.
            return Convert.FromBase64String(Encoding.ASCII.GetString(CofreUpdater.DownloadBytes(Servidor, "manifesto.sig.txt", 4096)).Trim());
        }

        public static Boolean NomeZipLauncherSeguro(String nome)
        {
            // Accepts only "launcher", one or more digits and ".zip", e.g. launcher20.zip, and the
            // match is case-sensitive. \z anchors at the true end, so a trailing newline fails
            // where $ would let it through. Folder prefixes, "..", extra suffixes and a missing
            // number are all rejected.
            return nome != null && System.Text.RegularExpressions.Regex.IsMatch(nome, "^launcher[0-9]+\\.zip\\z");
        }

        private static String MarcadorDeTroca(String root)
        {
            return Path.Combine(root, "game/update/troca-launcher.txt");
        }

        /// <summary>Quantas vezes a troca para esta versao ja foi tentada; outra versao conta do zero.</summary>
        public static Int32 TentativasDeTroca(String root, Int32 versao)
        {
            try
            {
                // The marker holds "version count". A missing or unreadable file, a malformed
                // line, or a marker for another version all give 0, so the count restarts whenever
                // the version asked about changes.
                string[] campos = File.ReadAllText(MarcadorDeTroca(root)).Split(' ');
                int v, n;
                if (campos.Length == 2 && int.TryParse(campos[0], out v) && v == versao && int.TryParse(campos[1], out n))
                    return n;
            }
            catch { }
            return 0;
        }

        public static void RegistrarTentativaDeTroca(String root, Int32 versao)
        {
            // Read, increment, rewrite. A marker "20 2" with versao 20 becomes "20 3", while
            // versao 21 overwrites it with "21 1".
            int n = TentativasDeTroca(root, versao) + 1;
            // game/update may not exist yet in a fresh client folder, so it is created before the
            // write.
            Directory.CreateDirectory(Path.GetDirectoryName(MarcadorDeTroca(root)));
            File.WriteAllText(MarcadorDeTroca(root), versao + " " + n);
        }

        public static void LimparMarcadorDeTroca(String root)
        {
            // Failures are swallowed, so clearing the marker never throws to the caller.
            try { File.Delete(MarcadorDeTroca(root)); } catch { }
        }

        public static void BaixarZipDoLauncher(String arquivo, String destino, Action<Int32> progresso)
        {
            using (HttpWebResponse resposta = (HttpWebResponse)CofreUpdater.Request(Servidor, arquivo).GetResponse())
            using (Stream origem = resposta.GetResponseStream())
            using (FileStream saida = File.Create(destino))
            {
                // GetResponse already throws for error statuses, so this catches other successes
                // such as 206. A response without Content-Length reports -1, which passes here;
                // the per-chunk check below still bounds it.
                if (resposta.StatusCode != HttpStatusCode.OK || resposta.ContentLength > MaximoZip)
                    throw new UpdateException("Resposta do pacote do launcher invalida.");
                long total = resposta.ContentLength;
                byte[] buffer = new byte[65536];
                int lidos;
                while ((lidos = origem.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // The check runs before each write, so the file never exceeds the cap. The
                    // file was already created, so it is left partly written when this throws.
                    if (saida.Length + lidos > MaximoZip) throw new UpdateException("Pacote do launcher excede limite.");
                    saida.Write(buffer, 0, lidos);
                    // Reports whole percent of the declared length, e.g. 32,768 of 65,536 bytes
                    // gives 50. With no declared length, every chunk reports -1.
                    progresso(total > 0 ? (int)(saida.Length * 100L / total) : -1);
                }
            }
        }

        /// <summary>Esvazia game/update/_novo e poe nela os arquivos do zip (todos na raiz do zip, Launcher.exe entre eles).</summary>
        public static String PrepararTrocaDoLauncher(String zip, String root)
        {
            string pastaNova = Path.GetFullPath(Path.Combine(root, "game/update/_novo"));
            using (ZipArchive pacote = ZipFile.OpenRead(zip))
            {
                // Every entry is validated before the old folder is deleted, so a rejected zip
                // leaves the previous _novo intact. Empty names, names containing "..", and names
                // with a slash or backslash are refused. Folder entries end in "/", so they are
                // refused too.
                foreach (ZipArchiveEntry entrada in pacote.Entries)
                    if (entrada.FullName.Length == 0 || entrada.FullName.IndexOfAny(new[] { '/', '\\' }) >= 0 || entrada.FullName.Contains(".."))
                        throw new UpdateException("Pacote do launcher com caminho invalido: " + entrada.FullName);
                if (!pacote.Entries.Any(e => String.Equals(e.FullName, "Launcher.exe", StringComparison.OrdinalIgnoreCase)))
                    throw new UpdateException("Pacote do launcher sem Launcher.exe.");
                // Deleting first removes files from an earlier unpacked version that the new zip
                // does not contain.
                if (Directory.Exists(pastaNova)) Directory.Delete(pastaNova, true);
                Directory.CreateDirectory(pastaNova);
                foreach (ZipArchiveEntry entrada in pacote.Entries)
                    entrada.ExtractToFile(Path.Combine(pastaNova, entrada.FullName), true);
            }
            return pastaNova;
        }

        /// <summary>Roda o Launcher.exe novo com -substituir; ele espera este processo sair.</summary>
        public static void DispararTroca(String pastaNova, String root)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(pastaNova, "Launcher.exe"),
                Arguments = "-substituir " + Process.GetCurrentProcess().Id + " \"" + Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + "\"",
                WorkingDirectory = pastaNova,
                UseShellExecute = false,
            });
        }

        /* -------- o jogo -------- */

        /* os processos cujo executavel passa no filtro; pelo caminho e nao pelo nome do
           processo, que sob o Mono e o do proprio mono */
        private static List<Process> Jogos(Func<String, Boolean> filtro)
        {
            var lista = new List<Process>();
            foreach (Process p in Process.GetProcesses())
            {
                // Non-matching processes are disposed here. The matching ones are returned
                // undisposed, and the caller owns them.
                string caminho = Program.CaminhoDoProcesso(p.Id);
                if (caminho != null && filtro(Path.GetFullPath(caminho)))
                    lista.Add(p);
                else
                    p.Dispose();
            }
            return lista;
        }

        /// <summary>Os game.exe rodando a partir desta pasta do client.</summary>
        public static List<Process> ProcessosDoJogo(String root)
        {
            string exe = Path.GetFullPath(Path.Combine(root, "game.exe"));
            // Full paths are compared case-insensitively, so a game.exe run from another folder is
            // not counted.
            return Jogos(c => String.Equals(c, exe, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Encerra os jogos desta pasta que ficaram sem janela visivel.</summary>
        public static Int32 FecharSobrasDoJogo(String root)
        {
            int fechados = 0;
            foreach (Process p in ProcessosDoJogo(root))
                using (p)
                {
                    // A process with a visible window is left running. A Kill that throws, for
                    // instance because the process already exited, is not counted.
                    if (MostrarJanelaDoJogo(p.Id, false)) continue;
                    try { p.Kill(); fechados++; } catch { }
                }
            return fechados;
        }

        /// <summary>Jogos abertos na maquina, de qualquer pasta.</summary>
        public static Int32 JogosAbertos(String root)
        {
            // Matches by file name alone, so game.exe from any folder counts. The processes are
            // disposed at once and only the count is kept.
            List<Process> jogos = Jogos(c => String.Equals(Path.GetFileName(c), "game.exe", StringComparison.OrdinalIgnoreCase));
            jogos.ForEach(p => p.Dispose());
            return jogos.Count;
        }

        public static Boolean JogoJaNaTelaEFoiParaFrente(String root)
        {
            // Any stops at the first process with a visible window, so at most one window is
            // raised.
            return ProcessosDoJogo(root).Any(p => MostrarJanelaDoJogo(p.Id, true));
        }

        public static Process IniciarJogo(String root, String chave)
        {
            return Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(root, "game.exe"),
                Arguments = chave,
                WorkingDirectory = root,
                UseShellExecute = false,
            });
        }

        /// <summary>
        /// Callback shape for EnumWindows: returning true continues the enumeration, false stops
        /// it.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr janela, IntPtr parametro);
        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parametro);
        [DllImport("user32.dll")]
        private static extern int GetWindowThreadProcessId(IntPtr janela, out int pid);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr janela);
        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr janela);
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr janela, int comando);
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr janela);

        /// <summary>Se o processo tem janela visivel; com paraFrente, restaura e traz para a frente.</summary>
        public static Boolean MostrarJanelaDoJogo(Int32 pid, Boolean paraFrente)
        {
            IntPtr achada = IntPtr.Zero;
            // The callback keeps the first visible top-level window whose owning process is pid,
            // and returns false to end the walk there.
            EnumWindows((janela, parametro) =>
            {
                int dono;
                GetWindowThreadProcessId(janela, out dono);
                if (dono != pid || !IsWindowVisible(janela)) return true;
                achada = janela;
                return false;
            }, IntPtr.Zero);
            if (achada == IntPtr.Zero) return false;
            if (paraFrente)
            {
                // Show command 9 restores the window only when it is minimised. The result of
                // SetForegroundWindow is not checked, so true is returned even if the window does
                // not come forward.
                if (IsIconic(achada)) ShowWindow(achada, 9 /*SW_RESTORE*/);
                SetForegroundWindow(achada);
            }
            return true;
        }
    }
}
