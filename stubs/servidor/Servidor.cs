// Stand-in do servidor de atualizacao (https://updates.example/Launcher/...): assina com a chave
// de laboratorio (stubs/chave-privada.xml) o catalogo do cofre e o manifesto do launcher, e serve
// uma pasta por http em 127.0.0.1 (200, 206 com Content-Range para Range, 404).
//   mono Servidor.exe publicar PASTA_DO_COFRE VERSAO LAUNCHER.EXE
//   mono Servidor.exe manifesto PASTA_DO_LAUNCHER VERSAO      (assina launcherVERSAO.zip ja na pasta)
//   mono Servidor.exe servir PASTA PORTA
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

public static class Servidor
{
    static void Main(string[] args)
    {
        if (args[0] == "publicar") Publicar(args[1], long.Parse(args[2]), args[3]);
        else if (args[0] == "manifesto") PublicarManifesto(args[1], int.Parse(args[2]));
        else if (args[0] == "servir")
        {
            Servir(args[1], int.Parse(args[2]));
            Thread.Sleep(Timeout.Infinite);
        }
    }

    static string Sha256(string arquivo)
    {
        using (var sha = SHA256.Create())
        using (var f = File.OpenRead(arquivo))
            return string.Concat(sha.ComputeHash(f).Select(b => b.ToString("x2")));
    }

    // grava XML e XML.sig.txt (assinatura RSA PKCS#1 v1.5 SHA-256 dos bytes exatos, em base64)
    public static void Assinar(XElement raiz, string xml)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(raiz.ToString());
        string chave;
        using (var leitor = new StreamReader(typeof(Servidor).Assembly.GetManifestResourceStream("chave-privada.xml")))
            chave = leitor.ReadToEnd();
        using (var rsa = new RSACryptoServiceProvider())
        {
            rsa.FromXmlString(chave.Substring(chave.IndexOf("<RSAKeyValue>")));
            File.WriteAllBytes(xml, bytes);
            File.WriteAllText(Path.ChangeExtension(xml, ".sig.txt"), Convert.ToBase64String(rsa.SignData(bytes, "SHA256")));
        }
    }

    // Cofre-PC.xml: um <arquivo> por arquivo da pasta, e o hash do Launcher.exe aceito
    public static void Publicar(string pasta, long versao, string launcher)
    {
        pasta = Path.GetFullPath(pasta);
        var cofre = new XElement("cofre", new XAttribute("plataforma", "pc"), new XAttribute("schema", "1"),
            new XAttribute("versao", versao), new XAttribute("launcherSha256", Sha256(launcher)));
        foreach (string arquivo in Directory.GetFiles(pasta, "*", SearchOption.AllDirectories).OrderBy(a => a, StringComparer.Ordinal))
        {
            string nome = arquivo.Substring(pasta.Length + 1).Replace('\\', '/');
            if (nome.StartsWith("Cofre-PC.")) continue;
            cofre.Add(new XElement("arquivo", new XElement("nome", nome), new XElement("sha256", Sha256(arquivo)),
                new XElement("tamanho", new FileInfo(arquivo).Length)));
        }
        Assinar(cofre, Path.Combine(pasta, "Cofre-PC.xml"));
    }

    // manifesto.xml do launcher: versao, launcherN.zip e o hash dele
    public static void PublicarManifesto(string pasta, int versao)
    {
        string zip = "launcher" + versao + ".zip";
        Assinar(new XElement("manifesto", new XElement("launcher", new XElement("version", versao),
            new XElement("file", zip), new XElement("sha256", Sha256(Path.Combine(pasta, zip))))),
            Path.Combine(pasta, "manifesto.xml"));
    }

    // http em 127.0.0.1:porta (0 = qualquer uma livre); devolve o listener, que diz a porta
    public static TcpListener Servir(string pasta, int porta)
    {
        pasta = Path.GetFullPath(pasta);
        var escuta = new TcpListener(IPAddress.Loopback, porta);
        escuta.Start();
        new Thread(() =>
        {
            while (true)
            {
                TcpClient cliente;
                try { cliente = escuta.AcceptTcpClient(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => { try { Atender(pasta, cliente); } catch (Exception) { } finally { cliente.Close(); } });
            }
        }) { IsBackground = true }.Start();
        return escuta;
    }

    static void Atender(string pasta, TcpClient cliente)
    {
        NetworkStream rede = cliente.GetStream();
        var leitor = new StreamReader(rede, Encoding.ASCII);
        string[] pedido = (leitor.ReadLine() ?? "").Split(' ');
        string linha, faixa = null;
        while (!string.IsNullOrEmpty(linha = leitor.ReadLine()))
            if (linha.StartsWith("Range:", StringComparison.OrdinalIgnoreCase)) faixa = linha.Substring(6).Trim();
        string arquivo = pedido.Length > 1 ? Path.GetFullPath(pasta + Uri.UnescapeDataString(pedido[1].Split('?')[0])) : "";
        if (!arquivo.StartsWith(pasta + "/") || !File.Exists(arquivo))
        {
            Responder(rede, "404 Not Found", "Content-Length: 0\r\n");
            return;
        }
        using (FileStream dados = File.OpenRead(arquivo))
        {
            long inicio = 0, fim = dados.Length - 1;
            // Recognises a single range of the form bytes=start- or bytes=start-end. Suffix ranges
            // such as bytes=-500, and lists of ranges, fall through to a 200 with the whole file,
            // which HTTP allows since a server may ignore Range.
            Match m = Regex.Match(faixa ?? "", "^bytes=([0-9]+)-([0-9]*)$");
            if (m.Success)
            {
                inicio = long.Parse(m.Groups[1].Value);
                if (m.Groups[2].Value != "") fim = Math.Min(fim, long.Parse(m.Groups[2].Value));
                Responder(rede, "206 Partial Content", "Content-Range: bytes " + inicio + "-" + fim + "/" + dados.Length
                    + "\r\nContent-Length: " + (fim - inicio + 1) + "\r\n");
            }
            else
                Responder(rede, "200 OK", "Content-Length: " + dados.Length + "\r\n");
            dados.Position = inicio;
            byte[] buffer = new byte[65536];
            for (long resta = fim - inicio + 1; resta > 0; )
            {
                int lidos = dados.Read(buffer, 0, (int)Math.Min(buffer.Length, resta));
                if (lidos <= 0) break;
                rede.Write(buffer, 0, lidos);
                resta -= lidos;
            }
        }
    }

    static void Responder(NetworkStream rede, string status, string cabecalhos)
    {
        byte[] bytes = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\n" + cabecalhos + "Connection: close\r\n\r\n");
        rede.Write(bytes, 0, bytes.Length);
    }
}
