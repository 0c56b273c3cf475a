using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Xunit;

namespace Launcher.Tests
{
    /* CofreUpdater.Update como o Form1 chama, contra o servidor stand-in */
    public class CofreTestes : IDisposable
    {
        /// <summary>
        /// xUnit builds one instance per test, so each test gets its own fresh site and client
        /// folders.
        /// </summary>
        private readonly string site = Apoio.Pasta(), cliente = Apoio.Pasta();
        private readonly TcpListener escuta;
        private readonly Uri feed;
        private readonly List<KeyValuePair<string, int>> progresso = new List<KeyValuePair<string, int>>();

        public CofreTestes()
        {
            // Port 0 takes any free port. The feed is built from the port actually bound.
            escuta = Servidor.Servir(site, 0);
            feed = new Uri("http://127.0.0.1:" + ((IPEndPoint)escuta.LocalEndpoint).Port + "/");
            Apoio.Arquivo(cliente, "Launcher.exe", 1000, 9);
            File.Copy(Path.Combine(Apoio.Saida, "game.exe"), Path.Combine(site, "game.exe"));
            // The 4,000,000-byte pack is large enough to test a resumed download.
            Apoio.Arquivo(site, "pack/000000001.rgp", 4000000, 1);
            Apoio.Arquivo(site, "pack/000000002.rgp", 3000, 2);
        }

        public void Dispose()
        {
            escuta.Stop();
        }

        private CofreUpdater.Catalog Atualizar(long versao)
        {
            Servidor.Publicar(site, versao, Path.Combine(cliente, "Launcher.exe"));
            return Atualizar();
        }

        private CofreUpdater.Catalog Atualizar()
        {
            return CofreUpdater.Update(cliente, feed, (p, nome) => progresso.Add(new KeyValuePair<string, int>(nome, p)), true);
        }

        private string Local(string nome)
        {
            return Path.Combine(cliente, nome);
        }

        [Fact]
        public void ClienteVazioRecebeTudoESegundaRodadaNaoBaixaNada()
        {
            Assert.Equal(1, Atualizar(1).Version);
            Assert.Equal(File.ReadAllBytes(Path.Combine(site, "pack/000000001.rgp")), File.ReadAllBytes(Local("pack/000000001.rgp")));
            Assert.True(File.Exists(Local("game/update/cofre-local.sig.txt")));
            CofreUpdater.VerifyInstalled(cliente, CofreUpdater.LoadLocal(cliente));

            progresso.Clear();
            Assert.Equal(1, Atualizar().Version);
            // Empty progress on an unchanged catalog means nothing was downloaded again.
            Assert.Empty(progresso);
        }

        [Fact]
        public void DownloadParcialERetomado()
        {
            string pack = Path.Combine(site, "pack/000000001.rgp");
            // The partial file is named by the pack's SHA-256 plus ".part". It holds 3,000,000 of
            // 4,000,000 bytes, which is 75%, so a resumed download first reports at least 75.
            string parcial = Local("game/update/cofre-staging/" + Atualizador.Sha256Hex(pack) + ".part");
            Directory.CreateDirectory(Path.GetDirectoryName(parcial));
            File.WriteAllBytes(parcial, File.ReadAllBytes(pack).Take(3000000).ToArray());

            Atualizar(1);
            Assert.True(progresso.First(p => p.Key == "pack/000000001.rgp").Value >= 75);
            Assert.Equal(File.ReadAllBytes(pack), File.ReadAllBytes(Local("pack/000000001.rgp")));
        }

        [Fact]
        public void CatalogoComUmByteMudadoERecusado()
        {
            Servidor.Publicar(site, 1, Path.Combine(cliente, "Launcher.exe"));
            string xml = Path.Combine(site, "Cofre-PC.xml");
            // The text is edited after signing, so the bytes no longer match the signature.
            File.WriteAllText(xml, File.ReadAllText(xml).Replace("versao=\"1\"", "versao=\"2\""));
            Assert.Throws<UpdateException>(() => Atualizar());
            // A refused catalog installs nothing.
            Assert.False(File.Exists(Local("pack/000000001.rgp")));
        }

        [Fact]
        public void VersaoMenorQueOReciboERecusada()
        {
            Atualizar(2);
            // Version 1 after a receipt for version 2 must fail with a message containing
            // "regressivo".
            var erro = Assert.Throws<UpdateException>(() => Atualizar(1));
            Assert.Contains("regressivo", erro.Message);
        }

        [Fact]
        public void PackForaDoNovoCatalogoEAposentado()
        {
            Atualizar(1);
            File.Delete(Path.Combine(site, "pack/000000002.rgp"));
            Atualizar(2);
            Assert.False(File.Exists(Local("pack/000000002.rgp")));
            CofreUpdater.VerifyInstalled(cliente, CofreUpdater.LoadLocal(cliente));
        }

        [Fact]
        public void FeedForaDoArUsaORecibo()
        {
            Atualizar(1);
            // With the server stopped, the local receipt (cofre-local.xml) supplies the version.
            escuta.Stop();
            Assert.Equal(1, Atualizar().Version);
            File.Delete(Local("game/update/cofre-local.xml"));
            Assert.ThrowsAny<Exception>(() => Atualizar());   /* sem recibo: o Form1 tenta de novo */
        }

        [Fact]
        public void JogoAbertoDeixaAVersaoNovaPendente()
        {
            Apoio.Tela();
            Atualizar(1);
            using (Process jogo = Atualizador.IniciarJogo(cliente, "CHAVE"))
                try
                {
                    // The content of pack 2 changes, so version 2 has something to install.
                    Apoio.Arquivo(site, "pack/000000002.rgp", 3000, 7);
                    CofreUpdater.Catalog catalogo = Atualizar(2);
                    // While game.exe from the client folder runs, version 1 stays current and
                    // version 2 is only pending.
                    Assert.Equal(1, catalogo.Version);
                    Assert.Equal(2, catalogo.PendingVersion);
                }
                finally { jogo.Kill(); }
        }

        /* as regras do Parse: contextos do formato 3, nomes desconhecidos */
        private static CofreUpdater.Catalog Ler(string atributos, params string[] arquivos)
        {
            // The 64-character hash fields only need to be well formed. Parse checks the signature
            // and the rules, not any file content.
            XElement cofre = XElement.Parse("<cofre plataforma='pc' schema='1' versao='3' launcherSha256='" + new string('a', 64) + "' " + atributos + "/>");
            foreach (string arquivo in arquivos)
                cofre.Add(new XElement("arquivo", new XElement("nome", arquivo.Split(':')[0]),
                    new XElement("sha256", new string('b', 64)), new XElement("tamanho", arquivo.Split(':')[1])));
            string xml = Path.Combine(Apoio.Pasta(), "Cofre-PC.xml");
            Servidor.Assinar(cofre, xml);
            return CofreUpdater.Parse(File.ReadAllBytes(xml), Convert.FromBase64String(File.ReadAllText(Path.ChangeExtension(xml, ".sig.txt"))));
        }

        [Fact]
        public void RegrasDoCatalogo()
        {
            const string f3 = "formatoRgp='3' origemVersao='7'";
            CofreUpdater.Catalog ok = Ler(f3, "game.exe:10", "pack/000000001.rgp:10", "pack/000000001.rgp.ctx:64");
            Assert.Equal(3, ok.Format);
            Assert.Equal(7, ok.OriginalVersion);
            // With formatoRgp 3, each pack needs a .ctx entry.
            Assert.Throws<UpdateException>(() => Ler(f3, "game.exe:10", "pack/000000001.rgp:10"));
            // A .ctx entry must be 64 bytes; 32 is refused.
            Assert.Throws<UpdateException>(() => Ler(f3, "game.exe:10", "pack/000000001.rgp:10", "pack/000000001.rgp.ctx:32"));
            // An unknown pack suffix such as .boot is refused.
            Assert.Throws<UpdateException>(() => Ler(f3, "game.exe:10", "pack/000000001.rgp:10", "pack/000000001.rgp.ctx:64", "pack/000000001.rgp.boot:32"));
            // A .ctx entry without formatoRgp 3 is refused.
            Assert.Throws<UpdateException>(() => Ler("", "game.exe:10", "pack/000000001.rgp:10", "pack/000000001.rgp.ctx:64"));
            // An unknown file name is refused.
            Assert.Throws<UpdateException>(() => Ler("", "game.exe:10", "pack/000000001.rgp:10", "leia-me.txt:10"));
            // A ".." in a path is refused.
            Assert.Throws<UpdateException>(() => Ler("", "game.exe:10", "pack/../000000001.rgp:10"));
            // A catalog without game.exe is refused.
            Assert.Throws<UpdateException>(() => Ler("", "pack/000000001.rgp:10"));
        }
    }
}
