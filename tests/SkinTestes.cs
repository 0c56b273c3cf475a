/*
 * Checks the launcher's drawing. Launcher.exe is run with -preview and -bench in a temporary
 * folder and its output files are inspected. Pixels of Skin.Compor images are compared for the
 * progress bar and the close button.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using Xunit;

namespace Launcher.Tests
{
    public class SkinTestes
    {
        private static string Rodar(string argumento)
        {
            string pasta = Apoio.Pasta();
            using (Process p = Apoio.Rodar(Path.Combine(Apoio.Saida, "Launcher.exe"), argumento + " \"" + pasta + "\"", pasta))
                Assert.True(p.WaitForExit(60000));
            return pasta;
        }

        [Fact]
        public void PreviewGravaDozePngs()
        {
            string[] pngs = Directory.GetFiles(Rodar("-preview"), "preview*.png");
            Assert.Equal(12, pngs.Length);
            foreach (string png in pngs)
                using (var imagem = new Bitmap(png))
                    Assert.Equal(new Size(620, 430), imagem.Size);
        }

        [Fact]
        public void BenchGravaQuadroECincoCamadas()
        {
            string[] linhas = File.ReadAllLines(Path.Combine(Rodar("-bench"), "bench.txt"));
            Assert.Equal(6, linhas.Length);
            Assert.EndsWith("ms por quadro", linhas[0]);
            Assert.Contains("blit-textos = ", linhas[5]);
        }

        [Fact]
        public void BarraSoComPercentEFecharSoAceso()
        {
            // Pixel (300, 377) is compared with Percent at -1 and at 100. It must change once a
            // percent is set and return to the no-bar colour at -1.
            var estado = new SkinState { Fase = Fase.Atualizando, Status = "BAIXANDO", Versao = "v. 1", Percent = -1, Tempo = 2f };
            Color semBarra = Skin.Compor(estado).GetPixel(300, 377);
            estado.Percent = 100;
            Assert.NotEqual(semBarra, Skin.Compor(estado).GetPixel(300, 377));
            estado.Percent = -1;
            // A pixel two in from the close button's corner must change when FecharAceso is set.
            Color apagado = Skin.Compor(estado).GetPixel(Skin.RcFechar.Left + 2, Skin.RcFechar.Top + 2);
            Assert.Equal(semBarra, Skin.Compor(estado).GetPixel(300, 377));
            estado.FecharAceso = true;
            Assert.NotEqual(apagado, Skin.Compor(estado).GetPixel(Skin.RcFechar.Left + 2, Skin.RcFechar.Top + 2));
        }
    }
}
