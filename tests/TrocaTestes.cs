/*
 * Tests the launcher swap. A -substituir run copies the build from game/update/_novo over the
 * client and starts it. Other tests cover the zip checks of PrepararTrocaDoLauncher and the
 * per-version attempt counter. The last has the server tool sign a manifest and reads it back
 * through LerManifestoVerificado, HashConfere and NomeZipLauncherSeguro.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Launcher.Tests
{
    public class TrocaTestes
    {
        [Fact]
        public void SubstituirTrocaOLauncherEAbreONovo()
        {
            Apoio.Tela();
            string raiz = Apoio.Pasta(), caixa = Path.Combine(raiz, "game/update/_novo"), fora = Apoio.Pasta();
            Apoio.CopiarLauncher(raiz);
            // The old Launcher.exe becomes a text file, so byte equality with the new build
            // afterwards proves the copy happened.
            File.WriteAllText(Path.Combine(raiz, "Launcher.exe"), "antigo");
            Apoio.CopiarLauncher(caixa);
            File.WriteAllText(Path.Combine(caixa, "novidades.txt"), "v20");
            Apoio.CopiarLauncher(fora);

            /* fora de game/update/_novo nao troca nada */
            using (Process troca = Apoio.Rodar(Path.Combine(fora, "Launcher.exe"), "-substituir 1 \"" + raiz + "\"", fora))
                Assert.True(troca.WaitForExit(30000));
            Assert.Equal("antigo", File.ReadAllText(Path.Combine(raiz, "Launcher.exe")));

            // A one-second sleep process supplies the pid of the launcher being replaced, giving
            // the new launcher a process that exits for it to wait on.
            using (Process antigo = Apoio.Rodar("sleep", "1", raiz))
            using (Process troca = Apoio.Rodar(Path.Combine(caixa, "Launcher.exe"), "-substituir " + antigo.Id + " \"" + raiz + "\"", caixa))
                Assert.True(troca.WaitForExit(30000));
            Assert.Equal(File.ReadAllBytes(Path.Combine(caixa, "Launcher.exe")), File.ReadAllBytes(Path.Combine(raiz, "Launcher.exe")));
            // novidades.txt shows that files besides Launcher.exe are copied too.
            Assert.Equal("v20", File.ReadAllText(Path.Combine(raiz, "novidades.txt")));

            /* o novo launcher sobe na raiz e abre o diario de novo */
            string diario = Path.Combine(raiz, "game/update/launcher.log");
            Func<Process[]> novos = () => Process.GetProcesses().Where(p => Program.CaminhoDoProcesso(p.Id) == Path.Combine(raiz, "Launcher.exe")).ToArray();
            // Waits up to 30 s for two "iniciado" lines in the log, then expects exactly one
            // launcher running from raiz, which is killed.
            Assert.True(Apoio.EsperarAte(() => Regex.Matches(File.ReadAllText(diario), "iniciado").Count == 2, 30));
            Assert.Single(novos());
            foreach (Process p in novos()) p.Kill();
        }

        [Fact]
        public void PrepararTrocaAceitaSoArquivosNaRaizDoZip()
        {
            string raiz = Apoio.Pasta();
            Func<string[], string> zip = nomes =>
            {
                // Each zip is named after its entry count (2.zip, 3.zip, 1.zip), so the three
                // cases do not overwrite each other. The entries are empty.
                string arquivo = Path.Combine(raiz, nomes.Length + ".zip");
                using (var pacote = new ZipArchive(File.Create(arquivo), ZipArchiveMode.Create))
                    foreach (string nome in nomes) pacote.CreateEntry(nome);
                return arquivo;
            };
            string caixa = Atualizador.PrepararTrocaDoLauncher(zip(new[] { "Launcher.exe", "x.dll" }), raiz);
            Assert.Equal(Path.GetFullPath(Path.Combine(raiz, "game/update/_novo")), caixa);
            Assert.True(File.Exists(Path.Combine(caixa, "x.dll")));
            // sub/x.dll contains a slash, so the whole zip is refused. The last zip lacks
            // Launcher.exe and is refused too.
            Assert.Throws<UpdateException>(() => Atualizador.PrepararTrocaDoLauncher(zip(new[] { "Launcher.exe", "sub/x.dll", "y" }), raiz));
            Assert.Throws<UpdateException>(() => Atualizador.PrepararTrocaDoLauncher(zip(new[] { "x.dll", }), raiz));
        }

        [Fact]
        public void TentativasContamPorVersao()
        {
            string raiz = Apoio.Pasta();
            // Three registrations for 20 give 3. Asking for 21 gives 0 because the marker names
            // 20, and registering 21 restarts the count at 1.
            for (int i = 0; i < 3; i++) Atualizador.RegistrarTentativaDeTroca(raiz, 20);
            Assert.Equal(3, Atualizador.TentativasDeTroca(raiz, 20));
            Assert.Equal(0, Atualizador.TentativasDeTroca(raiz, 21));
            Atualizador.RegistrarTentativaDeTroca(raiz, 21);
            Assert.Equal(1, Atualizador.TentativasDeTroca(raiz, 21));
            Atualizador.LimparMarcadorDeTroca(raiz);
            Assert.Equal(0, Atualizador.TentativasDeTroca(raiz, 21));
        }

        [Fact]
        public void ManifestoAssinadoEPacoteConferem()
        {
            string pasta = Apoio.Pasta();
            Apoio.Arquivo(pasta, "launcher20.zip", 100, 1);
            Servidor.PublicarManifesto(pasta, 20);
            var manifesto = Atualizador.LerManifestoVerificado(File.ReadAllBytes(Path.Combine(pasta, "manifesto.xml")),
                Convert.FromBase64String(File.ReadAllText(Path.Combine(pasta, "manifesto.sig.txt"))));
            var launcher = manifesto.Root.Element("launcher");
            Assert.Equal("20", launcher.Element("version").Value);
            // The expected hash is uppercased to show that HashConfere ignores case. The names
            // checked below fail for a folder prefix, "..", an extra suffix and a missing number.
            Assert.True(Atualizador.HashConfere(launcher.Element("sha256").Value.ToUpperInvariant(), Path.Combine(pasta, "launcher20.zip")));
            Assert.True(Atualizador.NomeZipLauncherSeguro(launcher.Element("file").Value));
            foreach (string nome in new[] { "../launcher20.zip", "pasta/launcher20.zip", "launcher20.zip.exe", "launcher.zip" })
                Assert.False(Atualizador.NomeZipLauncherSeguro(nome));
        }
    }
}
