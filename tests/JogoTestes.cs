/*
 * End-to-end tests of the game-process functions, run on a real or virtual display. One installs
 * from the local HTTP server through Launcher.exe and expects the game left running. Another
 * starts game.exe with a key and finds it by path and window. A third kills a windowless process
 * named game.exe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace Launcher.Tests
{
    public class JogoTestes
    {
        /* o launcher como o usuario roda: instala do servidor, abre o jogo, acha a janela e fecha */
        [Fact]
        public void LauncherInstalaAbreOJogoEFecha()
        {
            Apoio.Tela();
            string site = Apoio.Pasta(), cliente = Apoio.Pasta();
            Apoio.CopiarLauncher(cliente);
            File.Copy(Path.Combine(Apoio.Saida, "game.exe"), Path.Combine(site, "game.exe"));
            Apoio.Arquivo(site, "pack/000000001.rgp", 1000, 1);
            Servidor.Publicar(site, 1, Path.Combine(cliente, "Launcher.exe"));
            var escuta = Servidor.Servir(site, 0);
            var inicio = new ProcessStartInfo(Path.Combine(cliente, "Launcher.exe")) { WorkingDirectory = cliente, UseShellExecute = false };
            // Port 0 lets the listener choose a free port, which is read back from LocalEndpoint
            // and handed to the launcher in COFRE_LAB_FEED.
            inicio.EnvironmentVariables["COFRE_LAB_FEED"] = "http://127.0.0.1:" + ((IPEndPoint)escuta.LocalEndpoint).Port + "/";
            using (Process launcher = Process.Start(inicio))
                Assert.True(launcher.WaitForExit(60000));
            escuta.Stop();
            // The game started by the launcher must still be running from the client folder after
            // the launcher exits. The finally kills it even when an assertion fails.
            var jogos = Atualizador.ProcessosDoJogo(cliente);
            try
            {
                Assert.Single(jogos);
                Assert.Contains("janela do jogo achada", File.ReadAllText(Path.Combine(cliente, "game/update/launcher.log")));
                CofreUpdater.VerifyInstalled(cliente, CofreUpdater.LoadLocal(cliente));
            }
            finally { jogos.ForEach(j => j.Kill()); }
        }

        [Fact]
        public void IniciarJogoAbreOGameDaPastaComAChave()
        {
            Apoio.Tela();
            string raiz = Apoio.Pasta(), outra = Apoio.Pasta();
            File.Copy(Path.Combine(Apoio.Saida, "game.exe"), Path.Combine(raiz, "game.exe"));
            using (Process jogo = Atualizador.IniciarJogo(raiz, "CHAVE_DE_TESTE"))
                try
                {
                    Assert.True(Apoio.EsperarAte(() => Atualizador.MostrarJanelaDoJogo(jogo.Id, false), 30));
                    // /proc/<pid>/cmdline holds the arguments the process actually received, which
                    // ties this test to Linux.
                    Assert.Contains("CHAVE_DE_TESTE", File.ReadAllText("/proc/" + jogo.Id + "/cmdline"));
                    Assert.Equal(new[] { jogo.Id }, Atualizador.ProcessosDoJogo(raiz).Select(p => p.Id));
                    Assert.Empty(Atualizador.ProcessosDoJogo(outra));
                    // JogosAbertos matches by file name, so the game from raiz counts even when
                    // the folder passed is outra.
                    Assert.True(Atualizador.JogosAbertos(outra) >= 1);
                    Assert.True(Atualizador.JogoJaNaTelaEFoiParaFrente(raiz));
                    // The game's window is visible, so FecharSobrasDoJogo leaves it running and
                    // returns 0.
                    Assert.Equal(0, Atualizador.FecharSobrasDoJogo(raiz));
                }
                finally { jogo.Kill(); }
        }

        [Fact]
        public void FecharSobrasEncerraJogoSemJanela()
        {
            string raiz = Apoio.Pasta();
            /* um game.exe que roda sem janela: o servidor stand-in */
            File.Copy(Path.Combine(Apoio.Saida, "Servidor.exe"), Path.Combine(raiz, "game.exe"));
            // Servidor.exe given "servir" opens no window and runs until killed. Renamed to
            // game.exe, it is exactly what FecharSobrasDoJogo must kill.
            using (Process sobra = Apoio.Rodar(Path.Combine(raiz, "game.exe"), "servir \"" + raiz + "\" 0", raiz))
            {
                Assert.True(Apoio.EsperarAte(() => Atualizador.ProcessosDoJogo(raiz).Count == 1, 10));
                Assert.Equal(1, Atualizador.FecharSobrasDoJogo(raiz));
                Assert.True(sobra.WaitForExit(5000));
            }
        }
    }
}
