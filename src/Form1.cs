/*
 * A borderless launcher window that runs its update work on a background worker, then counts down
 * and starts the game. The worker first checks the signed manifest for a newer launcher package
 * and switches to it, or else verifies and updates the game files, retrying failed checks on a
 * schedule. The worker writes progress into the shared SkinState, and the UI thread reads it. An
 * animation timer repaints that state as one per-pixel-alpha bitmap through UpdateLayeredWindow.
 * When the worker ends, RunWorkerCompleted either exits for the launcher switch or sets the final
 * status and enables tmLoading. Its one-second ticks run the countdown, the pre-launch checks and
 * the wait for the game's window.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Launcher
{
    public class Form1 : Form
    {
        /// <summary>
        /// Sent from OnMouseDown, this pair makes Windows treat a press anywhere on the skin as a
        /// press on a title bar, so the borderless window can be dragged.
        /// </summary>
        public const int WM_NCLBUTTONDOWN = 0xA1;
        public const int HT_CAPTION = 0x2;

        /// <summary>
        /// WS_EX_LAYERED is added in CreateParams; ULW_ALPHA and the AC_ values fill the
        /// BLENDFUNCTION that Aplicar passes to UpdateLayeredWindow.
        /// </summary>
        private const int WS_EX_LAYERED = 0x80000;
        private const int ULW_ALPHA = 2;
        private const byte AC_SRC_OVER = 0;
        private const byte AC_SRC_ALPHA = 1;

        /// <summary>
        /// Mirrors the native four-byte BLENDFUNCTION: the field order and Pack = 1 keep the layout
        /// the native call reads when the struct is passed by ref.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct BLENDFUNCTION
        {
            public byte BlendOp;
            public byte BlendFlags;
            public byte SourceConstantAlpha;
            public byte AlphaFormat;
        }

        [DllImportAttribute("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);
        [DllImportAttribute("user32.dll")]
        public static extern bool ReleaseCapture();
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, IntPtr pptDst, ref Size psize, IntPtr hdcSrc, ref Point pptSrc, int crKey, ref BLENDFUNCTION pblend, int dwFlags);
        [DllImport("user32.dll", ExactSpelling = true)]
        private static extern IntPtr GetDC(IntPtr hWnd);
        [DllImport("user32.dll", ExactSpelling = true)]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
        [DllImport("gdi32.dll", ExactSpelling = true)]
        private static extern IntPtr CreateCompatibleDC(IntPtr hDC);
        [DllImport("gdi32.dll", ExactSpelling = true)]
        private static extern bool DeleteDC(IntPtr hdc);
        [DllImport("gdi32.dll", ExactSpelling = true)]
        private static extern IntPtr SelectObject(IntPtr hDC, IntPtr hObject);
        [DllImport("gdi32.dll", ExactSpelling = true)]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Directory of the running executable; the game paths, the log opened by Diario.Abrir and
        /// the switch-attempt records are all resolved from it.
        /// </summary>
        private string Root = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Countdown for tmLoading; since the test is contagem-- &gt;= 0, values 8 down to 0 give
        /// nine countdown ticks, and the tenth tick (about ten seconds at 1000 ms) runs the launch.
        /// </summary>
        int contagem = 8;
        /// <summary>
        /// Set from the catalog on a successful verification and shown in the version label only
        /// while cofreReady is true.
        /// </summary>
        private decimal versionlocal;

        /// <summary>
        /// The worker thread writes this flag, and the UI thread reads it in OnFormClosing and
        /// OnMouseDown, so it is volatile.
        /// </summary>
        private volatile bool instalando;
        /// <summary>
        /// Set once a launcher switch has been fired; DoWork then stops retrying, and
        /// RunWorkerCompleted exits instead of preparing the game.
        /// </summary>
        private bool trocandoLauncher;
        /// <summary>
        /// True only after a VerificarCofre attempt completes without an exception; tmLoading
        /// refuses to start the game while it is false and shows cofreErro instead.
        /// </summary>
        private bool cofreReady;
        private string cofreErro;
        private bool cofreJogoAberto;                 /* "game.exe is running": same kind of wait, but it ends with the player */
        /// <summary>
        /// Seconds to wait between failed checks; with four entries, VerificarCofre runs up to five
        /// times before DoWork warns and returns.
        /// </summary>
        private static readonly int[] EsperaCofre = { 5, 15, 30, 45 };  /* ~95s in total */
        /// <summary>
        /// Upper bound, in one-second polls, for a single EsperarJogoFechar wait.
        /// </summary>
        private const int EsperaJogoFechar = 300;

        /// <summary>
        /// Once IniciarJogo returns a process, tmLoading ticks stop counting down and start
        /// watching this process for its window.
        /// </summary>
        private Process jogo;
        /// <summary>
        /// Ticks left to wait for the game window; at one tick per second, about 90 seconds.
        /// </summary>
        private int esperaJanela = 90;

        /// <summary>
        /// Shared between threads: the worker writes Fase, Percent, Status and Aviso, and each
        /// Pintar on the UI thread composes whatever values are there at that moment.
        /// </summary>
        private readonly SkinState estado = new SkinState();
        /// <summary>
        /// Elapsed time drives the animation through estado.Tempo, so the frames depend on time
        /// rather than on how many ticks ran.
        /// </summary>
        private readonly Stopwatch relogio = Stopwatch.StartNew();

        private IContainer components;
        private BackgroundWorker bgwProcesso;
        private System.Windows.Forms.Timer tmLoading;
        private System.Windows.Forms.Timer tmAnima;

        public Form1()
        {
            InitializeComponent();
            /* The skin is a picture with no widgets: it has nothing to focus. */
            SetStyle(ControlStyles.Selectable, false);
            estado.Status = "VERIFICANDO ATUALIZAÇÕES";
            // The worker starts before OnLoad; until then it only writes estado, which is painted
            // once the window exists.
            bgwProcesso.RunWorkerAsync();
        }

        protected override CreateParams CreateParams
        {
            get
            {
                // The layered style must be present when the window is created for
                // UpdateLayeredWindow to apply; the window's picture comes from Aplicar rather
                // than from ordinary painting.
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= WS_EX_LAYERED;   /* alpha por pixel via UpdateLayeredWindow */
                return cp;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The skin is initialised before the first frame is composed, and the animation timer
            // is enabled only after that frame.
            Skin.Init();
            Pintar();
            tmAnima.Enabled = true;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only closes with the UserClosing reason are cancelled; other close reasons pass
            // through, which is why the close button in OnMouseDown checks instalando itself.
            if (instalando && e.CloseReason == CloseReason.UserClosing)
            {
                /* Closing mid-install would leave a half-copied folder. */
                e.Cancel = true;
                return;
            }
            base.OnFormClosing(e);
        }

        /* -------- Skin: pintura -------- */

        /// <summary>Redesenha o skin inteiro e aplica na janela com alpha por pixel.</summary>
        private void Pintar()
        {
            // Tempo is refreshed on every paint; tmAnima_Tick reads the same value right after to
            // choose its next interval.
            estado.Tempo = (float)relogio.Elapsed.TotalSeconds;
            Aplicar(Skin.Compor(estado));
        }

        private void Aplicar(System.Drawing.Bitmap bmp)
        {
            // Converts the composed Bitmap to a GDI bitmap and selects it into a memory DC
            // compatible with the screen. It then hands the result to UpdateLayeredWindow, which
            // replaces the window's whole image. The finally block restores the old bitmap before
            // deleting the new one and frees both DCs.
            IntPtr screenDc = GetDC(IntPtr.Zero);
            IntPtr memDc = CreateCompatibleDC(screenDc);
            IntPtr hBitmap = IntPtr.Zero, oldBitmap = IntPtr.Zero;
            try
            {
                // Passing a fully transparent background colour keeps the alpha channel in the GDI
                // bitmap that AC_SRC_ALPHA reads per pixel.
                hBitmap = bmp.GetHbitmap(Color.FromArgb(0));
                oldBitmap = SelectObject(memDc, hBitmap);

                Size size = new Size(bmp.Width, bmp.Height);
                Point src = new Point(0, 0);
                BLENDFUNCTION blend = new BLENDFUNCTION();
                blend.BlendOp = AC_SRC_OVER;
                blend.BlendFlags = 0;
                blend.SourceConstantAlpha = 255;
                blend.AlphaFormat = AC_SRC_ALPHA;   /* per-pixel (32bpp premultiplied) */

                // The null destination point keeps the window where it is, while the size follows
                // the bitmap; the return value is not checked.
                UpdateLayeredWindow(Handle, screenDc, IntPtr.Zero, ref size, memDc, ref src, 0, ref blend, ULW_ALPHA);
            }
            finally
            {
                ReleaseDC(IntPtr.Zero, screenDc);
                if (hBitmap != IntPtr.Zero)
                {
                    SelectObject(memDc, oldBitmap);
                    DeleteObject(hBitmap);
                }
                DeleteDC(memDc);
            }
        }

        /* -------- Animação do skin: repinta a cada tick; rápido enquanto o
           brilho está ativo, mais lento em repouso -------- */
        private void tmAnima_Tick(object sender, EventArgs e)
        {
            Pintar();
            // While the glow is active, frames come every 33 ms (about 30 per second), otherwise
            // every 100 ms; the Interval is assigned only when it changes.
            int interval = Skin.BrilhoAtivo(estado.Tempo) ? 33 : 100;
            if (tmAnima.Interval != interval)
                tmAnima.Interval = interval;
        }

        /* O botão de fechar é uma região do próprio skin, comparada com a
           posição do mouse. */
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // The skin is repainted only when the hover state flips, not on every mouse move.
            bool hot = Skin.RcFechar.Contains(e.Location);
            if (hot != estado.FecharAceso)
            {
                estado.FecharAceso = hot;
                Pintar();
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            if (estado.FecharAceso)
            {
                estado.FecharAceso = false;
                Pintar();
            }
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                /* Like the frame's close button: while the install runs there is no
                   safe way to abort, and closing mid-copy leaves a half-applied
                   update. OnFormClosing can't stop this one (it is code, not
                   UserClosing), so the guard lives here. */
                if (Skin.RcFechar.Contains(e.Location))
                {
                    if (instalando)
                        return;
                    Application.Exit();
                    return;
                }

                // Releasing capture and then posting a caption click hands the drag to the
                // system's window-move loop.
                ReleaseCapture();
                SendMessage(Handle, Form1.WM_NCLBUTTONDOWN, Form1.HT_CAPTION, 0);
            }
            base.OnMouseDown(e);
        }

        private void bgwProcesso_DoWork(object sender, DoWorkEventArgs e)
        {
            // The log is opened before any Diario.Escrever call in this run.
            Diario.Abrir(Root);

            /* While verification fails, retry after each wait in EsperaCofre;
               when they are spent, warn and let the game open. */
            int i = 0;
            while (true)
            {
                VerificarCofre();
                // A fired launcher switch also ends the loop: game verification is skipped, and
                // RunWorkerCompleted exits.
                if (cofreReady || trocandoLauncher)
                    break;
                if (i >= EsperaCofre.Length)
                {
                    // Avisar sets Aviso, so status() and the countdown show this text instead of
                    // success. cofreReady stays false, so tmLoading ends with an error box rather
                    // than starting the game.
                    Avisar(Fase.Aviso, cofreJogoAberto
                        ? "FECHE O JOGO ABERTO PARA ATUALIZAR"
                        : "NAO FOI POSSIVEL VERIFICAR O JOGO");
                    return;
                }
                if (cofreJogoAberto)
                {
                    /* game.exe is running: closing it is all the launcher can ask of the player. */
                    EsperarJogoFechar();
                }
                else
                {
                    // The status text is rewritten each second with the seconds left; the
                    // animation timer paints it from estado.
                    for (int s = EsperaCofre[i]; s > 0; s--)
                    {
                        estado.Fase = Fase.Aviso;
                        estado.Percent = -1;
                        estado.Status = "SERVIDOR ATUALIZANDO - TENTANDO DE NOVO EM " + s + "s";
                        Thread.Sleep(1000);
                    }
                }
                i++;
            }
        }

        /// <summary>Waits, up to EsperaJogoFechar seconds, for the open game to be closed.</summary>
        private void EsperarJogoFechar()
        {
            /* Re-checked every second: the moment the player closes the game the
               wait ends and the verification runs again. */
            for (int n = EsperaJogoFechar; n > 0; n--)
            {
                // An empty result ends the wait early. The two-second pause after the loop runs in
                // every case, including when no game process was found on the first check.
                if (Atualizador.ProcessosDoJogo(Root).Count == 0)
                    break;
                estado.Fase = Fase.Aviso;
                estado.Percent = -1;
                estado.Status = "FECHE O JOGO ABERTO PARA ATUALIZAR - " + n + "s";
                Thread.Sleep(1000);
            }
            /* Give the game's files a moment to be released after its process is gone. */
            Thread.Sleep(2000);
        }

        /// <summary>
        /// One verification attempt. On success it sets cofreReady and clears the error and
        /// open-game flags. Any exception records its message and whether it was a
        /// JogoAbertoException and leaves cofreReady false, so DoWork retries.
        /// </summary>
        private void VerificarCofre()
        {
            try
            {
                /* The launcher is checked, and switched if needed, before the game files. */
                if (String.IsNullOrEmpty(Environment.GetEnvironmentVariable("COFRE_LAB_FEED")))
                {
                    // The manifest and its signature are downloaded and passed to
                    // LerManifestoVerificado, and only the resulting document is searched for a
                    // launcher block. This step is skipped when COFRE_LAB_FEED holds a non-empty
                    // value.
                    System.Xml.Linq.XDocument doc = Atualizador.LerManifestoVerificado(
                        Atualizador.BaixarManifesto(), Atualizador.BaixarAssinatura());
                    if (TrocarLauncherSePreciso(doc, Path.Combine(Root, "game/update/_dl")))
                    {
                        trocandoLauncher = true;
                        return;
                    }
                }

                // The verify callback and the update callback both report under Fase.Atualizando
                // with the given percent and differ only in the status text. The static Verifying
                // hook is assigned before Update runs.
                CofreUpdater.Verifying = (percent, name) =>
                {
                    estado.Fase = Fase.Atualizando;
                    estado.Percent = percent;
                    estado.Status = "VERIFICANDO ARQUIVOS";
                };
                CofreUpdater.Catalog catalog = CofreUpdater.Update(Root, CofreUpdater.ConfiguredFeed,
                    (percent, name) =>
                {
                    estado.Fase = Fase.Atualizando;
                    estado.Percent = percent;
                    estado.Status = "ATUALIZANDO JOGO";
                }, true);

                // When PendingVersion is positive, Aviso is set and stays through status() and the
                // countdown, while the installed OriginalVersion is the one displayed.
                versionlocal = catalog.OriginalVersion;
                estado.Versao = "v. " + catalog.OriginalVersion;
                if (catalog.PendingVersion > 0)
                {
                    /* The game is open: the pending version waits until it is
                       closed, and the installed one is started. */
                    Diario.Escrever("jogo aberto: versao " + catalog.PendingVersion + " fica para quando fechar; abrindo a " + catalog.OriginalVersion + " instalada");
                    estado.Aviso = "ATUALIZACAO " + catalog.PendingVersion + " INSTALA AO FECHAR O JOGO";
                }
                cofreReady = true;
                cofreErro = null;
                cofreJogoAberto = false;
            }
            catch (Exception ex)
            {
                cofreErro = ex.Message;
                cofreJogoAberto = ex is JogoAbertoException;
                Diario.Escrever("COFRE RECUSADO: " + ex.Message);
            }
        }

        /// <summary>launcher auto-update: troca o launcher quando o manifesto traz um pacote de launcher mais novo que esta instância.
        ///     Retorna true se disparou a troca (o caller aborta o resto deste run).</summary>
        private bool TrocarLauncherSePreciso(System.Xml.Linq.XDocument doc, string tmpDir)
        {
            // Every early return of false means no switch: the caller goes on to verify the game
            // files with the current launcher.
            if (doc.Root == null) return false;
            System.Xml.Linq.XElement bloco = doc.Root.Elements("launcher").FirstOrDefault();
            if (bloco == null) return false;
            System.Xml.Linq.XElement xv = bloco.Element("version");
            System.Xml.Linq.XElement xf = bloco.Element("file");
            System.Xml.Linq.XElement xh = bloco.Element("sha256");
            /* instructions only, without a package, there is nothing to switch to */
            if (xv == null || xf == null || xh == null)
                return false;

            int lv;
            // The version must be a plain integer under the invariant culture; anything else means
            // no switch.
            if (!Int32.TryParse((xv.Value ?? "").Trim(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out lv))
                return false;
            /* Same version: acknowledged, nothing to switch to. */
            if (lv <= Atualizador.LauncherVersion)
            {
                Atualizador.LimparMarcadorDeTroca(Root);
                return false;
            }
            string lfile = (xf.Value ?? "").Trim();
            string lsha = (xh.Value ?? "").Trim();
            // The name must pass NomeZipLauncherSeguro and match the version exactly: version 12
            // accepts only launcher12.zip.
            if (!Atualizador.NomeZipLauncherSeguro(lfile) || lfile != "launcher" + lv + ".zip")
            {
                Diario.Escrever("launcher: bloco recusado, <file> incoerente: '" + lfile
                    + "' para a versao " + lv);
                return false;
            }
            if (string.IsNullOrEmpty(lsha))
            {
                Diario.Escrever("launcher: bloco recusado, sem <sha256>");
                return false;
            }

            /* After three attempts at the same version, give up on it. */
            int tentativas = Atualizador.TentativasDeTroca(Root, lv);
            // Attempts are counted per version, so a new version number gets its own three tries.
            if (tentativas >= 3)
            {
                Diario.Escrever("launcher: desistindo da versao " + lv + " apos " + tentativas + " tentativas");
                return false;
            }

            try
            {
                // Download progress is copied to the skin only for values of 0 or more; negative
                // reports leave the bar as it was.
                Directory.CreateDirectory(tmpDir);
                string zipTmp = Path.Combine(tmpDir, "launcher.zip");
                estado.Fase = Fase.Atualizando;
                estado.Status = "ATUALIZANDO O LAUNCHER";
                estado.Percent = 0;
                Diario.Escrever("launcher: baixando " + lfile + " (v" + Atualizador.LauncherVersion + " -> v" + lv + ")");
                Atualizador.BaixarZipDoLauncher(lfile, zipTmp, p => { if (p >= 0) estado.Percent = p; });

                // During the hash check the bar shows no percentage, since -1 is the value used
                // for no progress.
                estado.Percent = -1;
                if (!Atualizador.HashConfere(lsha, zipTmp))
                {
                    Diario.Escrever("launcher: SHA-256 nao confere. Pacote descartado.");
                    TryDelete(zipTmp);
                    return false;
                }

                // instalando covers only PrepararTrocaDoLauncher; the finally block clears it even
                // if preparation throws, and the catch below turns that failure into false.
                instalando = true;
                string pastaNova;
                try { pastaNova = Atualizador.PrepararTrocaDoLauncher(zipTmp, Root); }
                finally { instalando = false; }
                TryDelete(zipTmp);

                /* The attempt is counted before the switch starts. */
                Atualizador.RegistrarTentativaDeTroca(Root, lv);

                Diario.Escrever("launcher: disparando a troca para a v" + lv);
                estado.Status = "REINICIANDO O LAUNCHER";
                // After the switch is fired, true makes the caller set trocandoLauncher, so the
                // worker ends and RunWorkerCompleted exits the application.
                Atualizador.DispararTroca(pastaNova, Root);
                return true;
            }
            catch (System.Exception ex)
            {
                Diario.Escrever("launcher: troca falhou - " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Writing both Aviso and Status keeps the message on screen after status() and the
        /// countdown run.
        /// </summary>
        private void Avisar(Fase fase, string texto)
        {
            estado.Fase = fase;
            estado.Aviso = texto;
            estado.Status = texto;
            estado.Percent = -1;
        }

        /// <summary>Lê a versão gravada em version.dat; 0 se o arquivo não existe ou não é legível.</summary>
        private decimal LerVersaoLocal()
        {
            // Used for the label only when verification failed. It reads the first line as an
            // invariant decimal and returns 0 for a missing file, unparsable or negative text, or
            // any exception.
            string file = Path.Combine(Root, "game/update/version.dat");
            try
            {
                if (!File.Exists(file))
                    return 0;
                string raw;
                using (StreamReader sr = new StreamReader(file))
                    raw = sr.ReadLine();
                decimal v;
                if (decimal.TryParse((raw ?? "").Trim(), System.Globalization.NumberStyles.Number,
                                     System.Globalization.CultureInfo.InvariantCulture, out v) && v >= 0)
                    return v;
            }
            catch
            {
            }
            return 0;
        }

        private static string FormatVer(decimal v)
        {
            // Whole values print without a decimal part: 12.00 prints as "12", while 12.5 prints
            // as "12.5".
            return v == Math.Truncate(v) ? ((long)v).ToString(System.Globalization.CultureInfo.InvariantCulture)
                                         : v.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private static void TryDelete(string f)
        {
            // Errors are ignored; a leftover file only costs disk space.
            try { if (File.Exists(f)) File.Delete(f); } catch { }
        }

        private void bgwProcesso_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            estado.Percent = e.ProgressPercentage;
        }

        private void bgwProcesso_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Runs on the UI thread after DoWork returns, whether it ended by success, warning or
            // switch.
            if (trocandoLauncher)
            {
                instalando = false;
                /* instalando=false antes: OnFormClosing cancela o Close enquanto ele estiver true. */
                Application.Exit();
                return;
            }
            // The label shows the catalog version when verification succeeded and otherwise the
            // version read from version.dat.
            estado.Versao = "v. " + FormatVer(cofreReady ? versionlocal : LerVersaoLocal());
            status();
        }

        /// <summary>
        /// Clears the bar and chooses the final text, with a pending Aviso taking priority over the
        /// success message. Enabling tmLoading starts the countdown and then the launch.
        /// </summary>
        private void status()
        {
            estado.Percent = -1;
            if (!string.IsNullOrEmpty(estado.Aviso))
            {
                estado.Fase = Fase.Aviso;
                estado.Status = estado.Aviso;
            }
            else
            {
                estado.Fase = Fase.Pronto;
                estado.Status = "ATUALIZADO COM SUCESSO";
            }
            tmLoading.Enabled = true;
        }

        private void Encerrar()
        {
            // The timer is stopped first so no further tick runs while the application exits.
            tmLoading.Enabled = false;
            Application.Exit();
        }

        private void tmLoading_Tick(object sender, EventArgs e)
        {
            if (jogo != null)
            {
                /* The game instance started above. Exiting immediately after
                   `Process.Start` would leave the outcome unverified, so come
                   back here every second until the process is alive and its window
                   is up. If the window never appears, exit anyway. */
                try
                {
                    // Refresh updates the cached process state before HasExited is read. Any
                    // exception here, such as a failed query on the process, ends the launcher.
                    jogo.Refresh();
                    if (jogo.HasExited)
                    {
                        Diario.Escrever("o jogo saiu sozinho, codigo " + jogo.ExitCode);
                        Encerrar();
                        return;
                    }
                    // Called with false, this only checks whether the window exists; the second
                    // call, with true, brings it to the front.
                    if (Atualizador.MostrarJanelaDoJogo(jogo.Id, false))
                    {
                        Diario.Escrever("janela do jogo achada; trouxe para a frente");
                        Atualizador.MostrarJanelaDoJogo(jogo.Id, true); /* traz para a frente */
                        Encerrar();
                        return;
                    }
                }
                catch
                {
                    Encerrar();
                    return;
                }
                // The countdown runs only on ticks where the game is alive and has no window yet,
                // so a timeout needs about 90 such seconds.
                if (--esperaJanela <= 0)
                {
                    Diario.Escrever("a janela do jogo nao apareceu a tempo; o que existe agora:");
                    Atualizador.MostrarJanelaDoJogo(jogo.Id, true);
                    Encerrar();
                    return;
                }
                estado.Status = "ABRINDO O JOGO";
            }
            else if (contagem-- >= 0)
            {
                /* contagem antes de abrir o jogo */
                if (!string.IsNullOrEmpty(estado.Aviso))
                {
                    estado.Fase = Fase.Aviso;
                    estado.Status = estado.Aviso;
                }
                else
                {
                    estado.Fase = Fase.Iniciando;
                    estado.Status = "INICIANDO O JOGO";
                }
            }
            else
            {
                try
                {
                    // The launch order matters: close leftover clients, release the
                    // single-instance lock, count running games against the limit of 3, require
                    // verified files, and only then start the game.
                    int sobras = Atualizador.FecharSobrasDoJogo(Root);
                    if (sobras > 0)
                        Diario.Escrever(sobras + " client(s) sobrando encerrado(s) antes de abrir o jogo");
                    Program.LiberarTrava(); /* liberar o single-instance antes de o jogo subir */
                    int abertos = Atualizador.JogosAbertos(Root);
                    if (abertos >= 3)
                    {
                        tmLoading.Enabled = false;
                        Diario.Escrever("limite de 3 jogo(s) por maquina atingido; " + abertos + " aberto(s)");
                        // The message box is shown only when JogoJaNaTelaEFoiParaFrente returns
                        // false.
                        if (!Atualizador.JogoJaNaTelaEFoiParaFrente(Root))
                            System.Windows.Forms.MessageBox.Show("Voce ja esta com " + abertos
                                + " janelas do jogo abertas. O limite e 3 por maquina.",
                                "Emberline Saga", System.Windows.Forms.MessageBoxButtons.OK,
                                System.Windows.Forms.MessageBoxIcon.Information);
                        Encerrar();
                        return;
                    }
                    /* Without verified game files the game is not started. */
                    if (!cofreReady)
                    {
                        // The error text depends on the cause: an open game asks the player to
                        // close it, and any other failure adds cofreErro when present plus a hint
                        // to retry.
                        if (cofreJogoAberto)
                            throw new UpdateException(cofreErro + "\n\nFeche o jogo e abra o launcher de novo.");
                        throw new UpdateException("Nao foi possivel verificar os arquivos do jogo"
                            + (String.IsNullOrEmpty(cofreErro) ? "." : ":\n" + cofreErro)
                            + "\n\nConfira sua internet e abra o launcher de novo em 1 minuto.");
                    }
                    // Once jogo is set, later ticks take the first branch above and watch the new
                    // process.
                    jogo = Atualizador.IniciarJogo(Root, "GAME_LAUNCH_KEY");
                    estado.Fase = Fase.Iniciando;
                    estado.Status = "ABRINDO O JOGO";
                }
                catch (System.Exception ex)
                {
                    tmLoading.Enabled = false;
                    System.Windows.Forms.MessageBox.Show(ex.Message, "AVISO - Erro Encontrado!",
                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                    Encerrar();
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing components also disposes both timers, which were created inside that
            // container.
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The window is fixed at 620×430 by equal minimum and maximum sizes, with no border and no
        /// automatic scaling, to match the skin bitmap.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Form1));
            bgwProcesso = new BackgroundWorker();
            tmLoading = new System.Windows.Forms.Timer(components);
            tmAnima = new System.Windows.Forms.Timer(components);
            SuspendLayout();
            //
            // bgwProcesso
            //
            bgwProcesso.WorkerReportsProgress = true;
            bgwProcesso.DoWork += new DoWorkEventHandler(bgwProcesso_DoWork);
            bgwProcesso.ProgressChanged += new ProgressChangedEventHandler(bgwProcesso_ProgressChanged);
            bgwProcesso.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bgwProcesso_RunWorkerCompleted);
            //
            // tmLoading
            //
            tmLoading.Interval = 1000;
            tmLoading.Tick += new EventHandler(tmLoading_Tick);
            //
            // tmAnima
            //
            tmAnima.Interval = 33;
            tmAnima.Tick += new EventHandler(tmAnima_Tick);
            //
            // Form1
            //
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.Black;
            ClientSize = new Size(620, 430);
            FormBorderStyle = FormBorderStyle.None;
            Icon = (Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MaximumSize = new Size(620, 430);
            MinimizeBox = false;
            MinimumSize = new Size(620, 430);
            Name = "Form1";
            ShowInTaskbar = true;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Emberline Saga";
            ResumeLayout(false);
        }
    }
}
