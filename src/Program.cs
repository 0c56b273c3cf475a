using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Launcher
{
    static class Program
    {
        static Mutex _trava;       // dono exclusivo da pasta do client
        /// <summary>
        /// Set on the first release so that later calls to LiberarTrava do nothing.
        /// </summary>
        static bool _travaLiberada;

        [STAThread]
        static void Main(string[] args)
        {
            // Only the first argument selects a mode, matched exactly and case-sensitively; these
            // modes never take the mutex.
            if (args.Length > 0 && args[0] == "-preview")
            {
                Preview(args.Length > 1 ? args[1] : Environment.CurrentDirectory);
                return;
            }
            if (args.Length > 0 && args[0] == "-bench")
            {
                Bench(args.Length > 1 ? args[1] : Environment.CurrentDirectory);
                return;
            }
            if (args.Length > 0 && args[0] == "-substituir")
            {
                Substituir(args);   // e a copia descartavel da autoatualizacao
                return;
            }

            bool jaExiste;
            // The out value is true when this call created the mutex and so already owns it; when
            // false, ownership must still be gained through WaitOne.
            using (var trava = new Mutex(true, @"RoGTaleLauncher_Unico", out jaExiste))
            {
                if (!jaExiste)
                {
                    bool espero;
                    // An AbandonedMutexException still hands ownership to this thread, so it
                    // counts as a successful wait.
                    try { espero = trava.WaitOne(TimeSpan.FromMinutes(3)); }
                    catch (AbandonedMutexException) { espero = true; }         // o dono caiu: a pasta tambem
                    if (!espero)
                    {
                        MessageBox.Show("Ja tem um launcher trabalhando neste client. Espere ele terminar e tente de novo.",
                            "RoG Tale", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                }
                // Stored before Application.Run so that LiberarTrava can release it while the form
                // is still running.
                _trava = trava;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new Form1());
                // A mutex can only be released by the thread that owns it, which is this main
                // thread, and the release must happen before the using block disposes the handle.
                LiberarTrava();
            }
        }

        // vida do processo: fechar o launcher solta a trava
        public static void LiberarTrava()
        {
            // Returns early when the mutex was never acquired or has already been released.
            if (_trava == null || _travaLiberada) return;
            _travaLiberada = true;
            try { _trava.ReleaseMutex(); } catch { }
        }

        // a copia velha nao substitui o proprio .exe em uso (arquivo travado) - ela roda o
        // novo passando o pid dela, espera morrer (= o launcher antigo fechou) e refaz a
        // copia lateral toda com o binario novo
        static void Substituir(string[] args)
        {
            try
            {
                string pastaNova = Path.GetDirectoryName(Path.GetFullPath(Application.ExecutablePath)); // update\_novo
                string raiz = pastaNova;
                for (int i = 0; i < 3; i++) // _novo\update\game -> raiz do client
                {
                    raiz = Path.GetDirectoryName(raiz);
                    if (string.IsNullOrEmpty(raiz)) return;
                }
                string esperada = Path.GetFullPath(Path.Combine(raiz, "game", "update", "_novo")).TrimEnd('\\');
                if (!string.Equals(esperada, pastaNova.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return; // roda fora do lugar
                // The third argument is optional, but when present it must resolve to the same
                // root.
                if (args.Length > 2 &&
                    !string.Equals(Path.GetFullPath(args[2]).TrimEnd('\\'), raiz.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    return; // sanidade extra: o chamador tem que declarar a mesma raiz

                Diario.Abrir(raiz);
                Diario.Escrever("troca: comecando, novo binario em " + pastaNova);

                // This is the default target; it is replaced below by the old launcher's own path
                // when that path checks out.
                string destinoExe = Path.Combine(raiz, "Launcher.exe");
                int launcherAntigo;
                if (args.Length > 1 && int.TryParse(args[1], out launcherAntigo))
                {
                    try
                    {
                        using (var antigo = Process.GetProcessById(launcherAntigo))
                        {
                            // The old launcher's path is accepted only if the exe sits directly in
                            // the root and ends with .exe, so a renamed launcher is overwritten
                            // under its own name.
                            string pai = CaminhoDoProcesso(launcherAntigo);
                            if (pai != null)
                            {
                                pai = Path.GetFullPath(pai);
                                if (string.Equals(Path.GetDirectoryName(pai).TrimEnd('\\'),
                                                  raiz.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) &&
                                    pai.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                                    destinoExe = pai; // o launcher que chamou a troca: com o nome que tiver
                            }
                            // Waits at most 20 s and then continues even if the process is still
                            // alive; GetProcessById throws when the pid is gone, and the empty
                            // catch absorbs that.
                            antigo.WaitForExit(20000);
                        }
                    }
                    catch { /* ja morreu */ }
                }

                Thread.Sleep(400); // o Windows solta o lock do .exe so depois do EXIT: ceder um instante

                // a lateral inteira vai de novo
                foreach (string arq in Directory.GetFiles(pastaNova))
                {
                    string nome = Path.GetFileName(arq);
                    // Only top-level files are copied. Launcher.exe is skipped here and copied
                    // last to destinoExe, whose name can differ.
                    if (string.Equals(nome, "Launcher.exe", StringComparison.OrdinalIgnoreCase)) continue;
                    CopiarInsistindo(arq, Path.Combine(raiz, nome));
                }

                // If every attempt fails, the old binary stays in place and is the one started
                // below.
                bool copiou = CopiarInsistindo(Path.Combine(pastaNova, "Launcher.exe"), destinoExe);
                Diario.Escrever(copiou ? "troca: Launcher.exe substituido" : "troca: NAO consegui substituir o Launcher.exe");

                // se nao copiou, roda o antigo
                if (File.Exists(destinoExe))
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = destinoExe,
                        WorkingDirectory = raiz,
                        UseShellExecute = false,
                    });
            }
            catch (Exception e)
            {
                // If the failure came before Diario.Abrir, this write is a no-op.
                Diario.Escrever("troca: falhou - " + e.Message);
            }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(int acesso, bool herdar, int pid);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr processo, int flags, System.Text.StringBuilder nome, ref int tamanho);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr h);

        // o caminho do .exe de um processo, sem adivinhar o nome
        internal static string CaminhoDoProcesso(int pid)
        {
            // 0x1000 asks only for limited query access; the handle is null when the pid has
            // exited or access is refused.
            IntPtr h = OpenProcess(0x1000 /*PROCESS_QUERY_LIMITED_INFORMATION*/, false, pid);
            if (h == IntPtr.Zero) return null; // processo já fechou
            try
            {
                var nome = new System.Text.StringBuilder(1024);
                // tam goes in as the buffer capacity and comes back as the number of characters
                // written, which is used to cut the string.
                int tam = nome.Capacity;
                return QueryFullProcessImageName(h, 0, nome, ref tam) ? nome.ToString(0, tam) : null;
            }
            finally { CloseHandle(h); }
        }

        // copia que insiste: antivírus/indexador podem estar segurando o arquivo um instante
        static bool CopiarInsistindo(string origem, string destino)
        {
            // Up to 12 attempts with 300 ms after each failure, which is at most 3.6 s of sleeping
            // before giving up.
            for (int i = 0; i < 12; i++)
            {
                try
                {
                    // A missing source returns false at once, without retrying.
                    if (!File.Exists(origem)) return false;
                    if (File.Exists(destino))
                    {
                        try
                        {
                            // File.Copy with overwrite fails on a read-only destination, so that
                            // attribute is cleared first; any error here is ignored and left to
                            // the copy attempt.
                            var attr = File.GetAttributes(destino);
                            if ((attr & FileAttributes.ReadOnly) != 0)
                                File.SetAttributes(destino, attr & ~FileAttributes.ReadOnly);
                        }
                        catch { }
                    }
                    File.Copy(origem, destino, true);
                    return true;
                }
                catch { Thread.Sleep(300); }
            }
            return false;
        }

        static void Preview(string pasta)
        {
            // Four sample states, each rendered into preview<i>.png plus two flattened versions.
            var estados = new SkinState[]
            {
                new SkinState { Fase = Fase.Verificando, Versao = "v. 1355", Status = "VERIFICANDO ATUALIZAÇÕES", Percent = -1, Tempo = 0.1f },
                new SkinState { Fase = Fase.Atualizando, Versao = "v. 1355", Status = "BAIXANDO ATUALIZAÇÃO 1356", Percent = 43, Tempo = 0.62f },
                new SkinState { Fase = Fase.Pronto, Versao = "v. 1356", Status = "ATUALIZADO COM SUCESSO", Percent = -1, Tempo = 3.2f, FecharAceso = true },
                new SkinState { Fase = Fase.Aviso, Versao = "v. 1355", Status = "ATUALIZACAO NAO VERIFICADA - IGNORADA", Aviso = "x", Percent = -1, Tempo = 0.4f }
            };
            for (int i = 0; i < estados.Length; i++)
            {
                var bmp = Skin.Compor(estados[i]);
                // Saved with its alpha channel intact.
                bmp.Save(Path.Combine(pasta, "preview" + i + ".png"), System.Drawing.Imaging.ImageFormat.Png);
                // The same frame flattened over a dark grey and then a light grey background.
                Salvar(bmp, Path.Combine(pasta, "preview" + i + "_escuro.png"), System.Drawing.Color.FromArgb(255, 26, 26, 28));
                Salvar(bmp, Path.Combine(pasta, "preview" + i + "_claro.png"), System.Drawing.Color.FromArgb(255, 208, 210, 214));
            }
        }

        static void Bench(string pasta)
        {
            var estado = new SkinState { Fase = Fase.Atualizando, Versao = "v. 1355", Status = "BAIXANDO ATUALIZAÇÃO 1356", Percent = 43 };
            Skin.Init();
            // The first call is left out of the timing so that one-time layer setup does not skew
            // the average.
            Skin.Compor(estado); // faz as camadas cachearem fora da medida
            var sw = System.Diagnostics.Stopwatch.StartNew();
            for (int i = 0; i < 120; i++)
            {
                // Time advances 0.033 s per frame, so the 120 frames cover about 3.96 s of
                // animation.
                estado.Tempo = i * 0.033f;
                // GetHbitmap creates a GDI object, which is deleted right away so the loop does
                // not pile up handles.
                IntPtr h = Skin.Compor(estado).GetHbitmap(System.Drawing.Color.FromArgb(0));
                DeleteObject(h);
            }
            sw.Stop();
            var nomes = new[] { "textos", "luz", "logo", "brilho", "blit-textos" };
            // The total time is divided by 120 to give the average per frame, and each Skin.Perfil
            // entry is divided by 120 the same way.
            string txt = (sw.Elapsed.TotalMilliseconds / 120.0).ToString("0.00") + " ms por quadro\r\n";
            for (int i = 0; i < nomes.Length; i++)
                txt += "  " + nomes[i] + " = " + (Skin.Perfil[i] / 120.0).ToString("0.00") + " ms\r\n";
            File.WriteAllText(Path.Combine(pasta, "bench.txt"), txt);
        }

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        static void Salvar(System.Drawing.Bitmap origem, string caminho, System.Drawing.Color fundo)
        {
            // Drawing the source over a solid fill removes the transparency, so viewers without
            // alpha support show what the launcher would look like.
            using (var semAlpha = new System.Drawing.Bitmap(origem.Width, origem.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (var g = System.Drawing.Graphics.FromImage(semAlpha))
                {
                    g.Clear(fundo);
                    g.DrawImage(origem, 0, 0);
                }
                semAlpha.Save(caminho, System.Drawing.Imaging.ImageFormat.Png);
            }
        }
    }

    // O diario do launcher, mantido em game\update\launcher.log
    static class Diario
    {
        /// <summary>
        /// 512 * 1024 = 524288 bytes; the check runs only in Abrir, so one session can grow the log
        /// beyond this limit.
        /// </summary>
        private const long MaxBytes = 512 * 1024; // acima disto, vira launcher.log.old

        private static readonly object _trava = new object();
        private static string _arquivo;

        public static void Abrir(string raiz)
        {
            try
            {
                string pasta = Path.Combine(raiz, "game/update");
                Directory.CreateDirectory(pasta);
                string arq = Path.Combine(pasta, "launcher.log");
                try
                {
                    if (File.Exists(arq) && new FileInfo(arq).Length > MaxBytes)
                    {
                        string antigo = arq + ".old";
                        // File.Move fails when the destination exists, so the previous .old file
                        // is deleted first.
                        if (File.Exists(antigo)) File.Delete(antigo);
                        File.Move(arq, antigo);
                    }
                }
                catch { }
                // A failed rotation is ignored and the log keeps appending to the same file.
                _arquivo = arq;
                Escrever("=== launcher v" + Atualizador.LauncherVersion + " iniciado ===");
            }
            catch { _arquivo = null; }
        }

        public static void Escrever(string texto)
        {
            if (_arquivo == null) return;
            // The lock only serializes writes within this process; lines are written in local time
            // and UTF-8 without a BOM, and write errors are swallowed.
            try
            { lock (_trava) File.AppendAllText(_arquivo, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + texto + "\r\n", new System.Text.UTF8Encoding(false)); }
            catch { }
        }
    }
}
