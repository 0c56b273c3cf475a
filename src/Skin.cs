/*
 * Draws one 620x430 launcher frame from a SkinState snapshot into a single reused bitmap and
 * returns that same bitmap on every call, so each call overwrites the previous frame. The layers
 * are a dark background, a phase-coloured light that drifts sideways, the blank logo area, a
 * periodic shine sweep, a cached text layer, an optional progress bar and the close button. Compor
 * calls Init itself. It redraws the text layer only when the phase, status, version or warning
 * changes. Each timed layer adds its elapsed milliseconds to Perfil.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;

namespace Launcher
{
    public enum Fase { Verificando, Atualizando, Pronto, Aviso, Iniciando }

    /// <summary>O que o skin mostra; o Form1 escreve do worker e dos timers.</summary>
    public class SkinState
    {
        public Fase Fase;
        public string Versao;
        public string Status;
        public int Percent = -1;      /* -1 = sem barra, senao 0..100 */
        public float Tempo;           /* segundos, move a luz e o brilho */
        public bool FecharAceso;      /* mouse em cima do botao de fechar */
        public string Aviso;
    }

    /// <summary>O skin da janela 620x430: um quadro por chamada, em camadas medidas no Perfil.
    ///     Nao ha arte: o painel e um fundo liso opaco e o logo um espaco em branco.</summary>
    public static class Skin
    {
        public static readonly Rectangle RcFechar = new Rectangle(580, 12, 28, 28);
        /* totais em ms, na ordem do Bench: textos, luz, logo, brilho, blit-textos */
        public static readonly double[] Perfil = new double[5];

        private static readonly Rectangle RcLogo = new Rectangle(190, 90, 240, 120);
        private static readonly Rectangle RcBarra = new Rectangle(60, 372, 500, 10);

        /// <summary>
        /// They are created once in Init and reused on every frame. Nothing here draws into logo,
        /// so it stays a transparent bitmap the size of RcLogo.
        /// </summary>
        private static Bitmap quadro, camadaTextos, logo;
        private static Font fonteStatus, fonteVersao;
        /// <summary>
        /// This is the key of the last drawn text. It starts as null, so the first Compor always
        /// draws the text layer.
        /// </summary>
        private static string textosDesenhados;

        public static void Init()
        {
            // Returns early after the first call, so repeated calls from Compor allocate nothing.
            if (quadro != null) return;
            quadro = new Bitmap(620, 430, PixelFormat.Format32bppArgb);
            camadaTextos = new Bitmap(620, 430, PixelFormat.Format32bppArgb);
            logo = new Bitmap(RcLogo.Width, RcLogo.Height, PixelFormat.Format32bppArgb);
            fonteStatus = new Font(FontFamily.GenericSansSerif, 15f, FontStyle.Bold, GraphicsUnit.Pixel);
            fonteVersao = new Font(FontFamily.GenericSansSerif, 11f, FontStyle.Regular, GraphicsUnit.Pixel);
        }

        /// <summary>O brilho passa pelo logo no primeiro 1,2 s de cada 6 s.</summary>
        public static bool BrilhoAtivo(float tempo)
        {
            // For example, 7.0 s gives 1.0, which is active, and 8.0 s gives 2.0, which is not. A
            // negative tempo gives a negative remainder, so it also counts as active.
            return tempo % 6f < 1.2f;
        }

        private static Color CorDaFase(Fase fase)
        {
            switch (fase)
            {
                case Fase.Atualizando: return Color.FromArgb(255, 240, 180, 60);
                case Fase.Pronto: return Color.FromArgb(255, 90, 210, 110);
                case Fase.Aviso: return Color.FromArgb(255, 255, 80, 70);
                case Fase.Iniciando: return Color.FromArgb(255, 240, 240, 240);
                default: return Color.FromArgb(255, 120, 180, 255);
            }
        }

        private static void Medir(int camada, long inicio)
        {
            // Converts the Stopwatch tick difference to milliseconds before adding it.
            Perfil[camada] += (Stopwatch.GetTimestamp() - inicio) * 1000.0 / Stopwatch.Frequency;
        }

        public static Bitmap Compor(SkinState estado)
        {
            Init();
            Color cor = CorDaFase(estado.Fase);
            using (Graphics g = Graphics.FromImage(quadro))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.FromArgb(255, 22, 24, 30));

                long t = Stopwatch.GetTimestamp();
                // Null fields become empty here. Percent and FecharAceso are left out of the key
                // because they are painted straight onto the frame each time.
                string textos = estado.Fase + "\n" + estado.Status + "\n" + estado.Versao + "\n" + estado.Aviso;
                if (textos != textosDesenhados)
                {
                    DesenharTextos(estado, cor);
                    textosDesenhados = textos;
                }
                Medir(0, t);

                t = Stopwatch.GetTimestamp();
                // x swings between 90 and 530 with a period of about 9 s (2π/0.7).
                float x = 310f + 220f * (float)Math.Sin(estado.Tempo * 0.7f);
                using (var caminho = new GraphicsPath())
                {
                    // The ellipse is centred on x and runs from y -120 to 300, so its upper half
                    // falls off the window.
                    caminho.AddEllipse(x - 260f, -120f, 520f, 420f);
                    using (var luz = new PathGradientBrush(caminho))
                    {
                        // Alpha goes from 70 at the centre to 0 at the edge, giving a soft glow
                        // with no visible rim.
                        luz.CenterColor = Color.FromArgb(70, cor);
                        luz.SurroundColors = new[] { Color.FromArgb(0, cor) };
                        g.FillPath(luz, caminho);
                    }
                }
                Medir(1, t);

                t = Stopwatch.GetTimestamp();
                g.DrawImage(logo, RcLogo);
                Medir(2, t);

                t = Stopwatch.GetTimestamp();
                if (BrilhoAtivo(estado.Tempo))
                {
                    // passo goes from 0 to 1 over the 1.2 s window. faixa then runs from 110 to
                    // 510, crossing the logo centre of 310 at passo 0.5.
                    float passo = (estado.Tempo % 6f) / 1.2f;
                    float faixa = RcLogo.Left - 80 + passo * (RcLogo.Width + 160);
                    using (var brilho = new LinearGradientBrush(new PointF(faixa - 40, 0), new PointF(faixa + 40, 0),
                        Color.FromArgb(0, 255, 255, 255), Color.FromArgb(90, 255, 255, 255)))
                    {
                        brilho.SetSigmaBellShape(0.5f);
                        // The intersection clips the 80-pixel band to the logo area, so the shine
                        // never spills outside it.
                        g.FillRectangle(brilho, RectangleF.Intersect(RcLogo, new RectangleF(faixa - 40, RcLogo.Top, 80, RcLogo.Height)));
                    }
                }
                Medir(3, t);

                t = Stopwatch.GetTimestamp();
                // Drawn after the light and the shine so the text stays on top and is not tinted
                // by them.
                g.DrawImage(camadaTextos, 0, 0);
                Medir(4, t);

                if (estado.Percent >= 0)
                {
                    using (var fundo = new SolidBrush(Color.FromArgb(255, 50, 54, 64)))
                        g.FillRectangle(fundo, RcBarra);
                    using (var cheio = new SolidBrush(cor))
                        g.FillRectangle(cheio, RcBarra.X, RcBarra.Y, RcBarra.Width * Math.Min(estado.Percent, 100) / 100, RcBarra.Height);
                }

                // The button turns red with a white X while FecharAceso is set.
                using (var fundo = new SolidBrush(estado.FecharAceso ? Color.FromArgb(255, 200, 50, 50) : Color.FromArgb(255, 40, 44, 54)))
                    g.FillRectangle(fundo, RcFechar);
                using (var xis = new Pen(estado.FecharAceso ? Color.White : Color.FromArgb(255, 160, 165, 175), 2f))
                {
                    g.DrawLine(xis, RcFechar.Left + 8, RcFechar.Top + 8, RcFechar.Right - 8, RcFechar.Bottom - 8);
                    g.DrawLine(xis, RcFechar.Right - 8, RcFechar.Top + 8, RcFechar.Left + 8, RcFechar.Bottom - 8);
                }
            }
            return quadro;
        }

        private static void DesenharTextos(SkinState estado, Color cor)
        {
            using (Graphics g = Graphics.FromImage(camadaTextos))
            using (var centro = new StringFormat { Alignment = StringAlignment.Center })
            using (var pincel = new SolidBrush(cor))
            using (var cinza = new SolidBrush(Color.FromArgb(255, 150, 155, 165)))
            {
                // Clearing to transparent removes the old text, so changed strings do not overlap.
                g.Clear(Color.Transparent);
                g.TextRenderingHint = TextRenderingHint.AntiAlias;
                g.DrawString(estado.Status ?? "", fonteStatus, pincel, new RectangleF(20, 340, 580, 24), centro);
                // The warning is drawn above the status line, and only when it is non-empty and
                // differs from the status.
                if (!string.IsNullOrEmpty(estado.Aviso) && estado.Aviso != estado.Status)
                    using (var aviso = new SolidBrush(CorDaFase(Fase.Aviso)))
                        g.DrawString(estado.Aviso, fonteVersao, aviso, new RectangleF(20, 318, 580, 18), centro);
                g.DrawString(estado.Versao ?? "", fonteVersao, cinza, 14, 406);
            }
        }
    }
}
