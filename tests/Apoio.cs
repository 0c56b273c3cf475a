/*
 * Helpers shared by the tests. They give a fresh temporary folder per call and a display for tests
 * that open windows. They also poll a condition with a deadline, copy the built launcher with the
 * DLLs it loads, start a process in a folder, and write files of known content. Saida is the test
 * output folder, where Launcher.exe, game.exe and Servidor.exe are read from.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Launcher.Tests
{
    static class Apoio
    {
        public static readonly string Saida = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly object trava = new object();

        public static string Pasta()
        {
            string pasta = Path.Combine(Path.GetTempPath(), "launcher-testes", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            return pasta;
        }

        /* os testes com janela usam o $DISPLAY, ou sobem um Xvfb */
        public static void Tela()
        {
            // The lock keeps parallel tests from starting two Xvfb servers: the first caller sets
            // DISPLAY and later ones return at once. The display number is 90 plus pid mod 100, so
            // pid 4321 gives :111. The 1.5 s sleep gives Xvfb time to come up before DISPLAY
            // points at it.
            lock (trava)
            {
                if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) return;
                string tela = ":" + (90 + Process.GetCurrentProcess().Id % 100);
                Process xvfb = Process.Start(new ProcessStartInfo("Xvfb", tela + " -screen 0 1024x768x24") { UseShellExecute = false });
                AppDomain.CurrentDomain.ProcessExit += (s, e) => xvfb.Kill();
                Thread.Sleep(1500);
                Environment.SetEnvironmentVariable("DISPLAY", tela);
            }
        }

        public static bool EsperarAte(Func<bool> condicao, int segundos)
        {
            // Polls every 200 ms until the deadline, then checks once more, so a condition that
            // turns true right at the end still counts.
            for (var relogio = Stopwatch.StartNew(); relogio.Elapsed.TotalSeconds < segundos; Thread.Sleep(200))
                if (condicao()) return true;
            return condicao();
        }

        /* Launcher.exe e o que ele carrega, do build, para uma pasta */
        public static void CopiarLauncher(string destino)
        {
            Directory.CreateDirectory(destino);
            foreach (string nome in new[] { "Launcher.exe", "System.Resources.Extensions.dll", "System.Memory.dll", "System.Buffers.dll",
                "System.Runtime.CompilerServices.Unsafe.dll", "System.Numerics.Vectors.dll" })
                File.Copy(Path.Combine(Saida, nome), Path.Combine(destino, nome), true);
        }

        public static Process Rodar(string exe, string argumentos, string pasta)
        {
            return Process.Start(new ProcessStartInfo(exe, argumentos) { WorkingDirectory = pasta, UseShellExecute = false });
        }

        /* um arquivo de tamanho e conteudo dados, criando a pasta */
        public static void Arquivo(string pasta, string nome, int tamanho, byte valor)
        {
            string caminho = Path.Combine(pasta, nome);
            Directory.CreateDirectory(Path.GetDirectoryName(caminho));
            var dados = new byte[tamanho];
            // Bytes cycle from valor to valor+6, e.g. valor 1 gives 1,2,…,7,1,…. Files made with
            // different valor therefore differ in content.
            for (int i = 0; i < tamanho; i++) dados[i] = (byte)(valor + i % 7);
            File.WriteAllBytes(caminho, dados);
        }
    }
}
