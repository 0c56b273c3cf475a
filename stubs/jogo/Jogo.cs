// Stand-in do jogo (game.exe): uma janela WinForms que mostra o argumento que recebeu (a chave do launcher).
using System;
using System.Windows.Forms;

static class Jogo
{
    [STAThread]
    static void Main(string[] args)
    {
        var janela = new Form { Text = "game.exe (stand-in)", Width = 400, Height = 200 };
        janela.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "chave: " + string.Join(" ", args) });
        Application.Run(janela);
    }
}
