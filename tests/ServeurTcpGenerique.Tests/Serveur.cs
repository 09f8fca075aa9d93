/*
 * Runs the built ServeurTcpGenerique.dll under dotnet as a child process in a fresh temporary
 * folder, and lets tests type console commands, wait for output text, connect TCP clients and read
 * per-client log files. Standard output arrives line by line on an event thread and is stored in a
 * shared list. Attendre reads that list under the same lock and moves a cursor forward, so
 * successive waits match lines in order. Dispose sends quit, kills the process tree if it has not
 * exited within the delay, then closes the clients and removes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Chap9.Tests {
    // le programme construit, lancé comme processus fils dans un dossier temporaire neuf
    sealed class Serveur : IDisposable {
        /// <summary>
        /// Bounds every wait here: the Jusqua polling, the client receive timeout and the exit wait
        /// in Fini.
        /// </summary>
        static readonly TimeSpan delai = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Written by the output event thread and read by Attendre, both holding a lock on this
        /// list.
        /// </summary>
        readonly List<string> lignes = new List<string>();
        readonly List<TcpClient> clients = new List<TcpClient>();
        /// <summary>
        /// Index of the first output line not yet consumed; lines before it are never matched
        /// again.
        /// </summary>
        int curseur;
        public readonly Process Processus;
        public readonly string Dossier = Directory.CreateTempSubdirectory("serveur-").FullName;
        /// <summary>
        /// Asks the OS for a free loopback port, used as the server's argument when none is given.
        /// </summary>
        public readonly int Port = PortLibre();

        public Serveur(params string[] arguments) {
            var info = new ProcessStartInfo("dotnet") {
                WorkingDirectory = Dossier,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
                UseShellExecute = false
            };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ServeurTcpGenerique.dll"));
            // Lancer passes null, so the free port becomes the only argument; calling with no
            // arguments gives an empty array, so the child gets none.
            foreach (var argument in arguments ?? new[] { Port.ToString() })
                info.ArgumentList.Add(argument);
            Processus = new Process { StartInfo = info };
            // e.Data is null at end of stream, and that signal is not stored.
            Processus.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lignes) lignes.Add(e.Data); };
            Processus.Start();
            Processus.BeginOutputReadLine();
        }

        // lancé sur un port libre, prêt à accepter des clients ; l'aide du démarrage,
        // affichée avant ou après, reste à lire
        public static Serveur Lancer() {
            var serveur = new Serveur(null);
            serveur.Attendre("Attente d'un client");
            // Rewinding the cursor lets a later Attendre still find help lines printed before the
            // waiting message.
            serveur.curseur = 0;
            return serveur;
        }

        public static int PortLibre() {
            var ecoute = new TcpListener(IPAddress.Loopback, 0);
            ecoute.Start();
            int port = ((IPEndPoint)ecoute.LocalEndpoint).Port;
            ecoute.Stop();
            return port;
        }

        public void Taper(string commande) => Processus.StandardInput.WriteLine(commande);

        // attend une ligne de la console qui contient le texte, après la précédente trouvée
        public string Attendre(string texte) {
            string trouvee = null;
            Jusqua(() => {
                lock (lignes) {
                    // The search starts at curseur: with lines A, B, A and curseur 1, waiting for
                    // "A" finds index 2 and sets curseur to 3.
                    int index = lignes.FindIndex(curseur, l => l.Contains(texte));
                    if (index < 0) return false;
                    trouvee = lignes[index];
                    curseur = index + 1;
                    return true;
                }
            }, texte);
            // Jusqua throws on timeout, so reaching here means a line was found.
            return trouvee;
        }

        public static void Jusqua(Func<bool> condition, string attendu) {
            var fin = DateTime.UtcNow + delai;
            while (!condition()) {
                // Assert.Fail throws, ending both the loop and the test.
                if (DateTime.UtcNow > fin) Assert.Fail("attendu en vain : " + attendu);
                Thread.Sleep(20);
            }
        }

        // connecte le client suivant et rend le nom sous lequel le serveur l'annonce (Client N-nom connecté...)
        public (TcpClient client, string nom) Connecter(IPEndPoint local = null) {
            var client = local == null ? new TcpClient() : new TcpClient(local);
            clients.Add(client);
            // A read that gets no data fails after the delay instead of blocking.
            client.ReceiveTimeout = (int)delai.TotalMilliseconds;
            client.Connect(IPAddress.Loopback, Port);
            // N comes from the number of clients opened through this method, so the first call
            // waits for "Client 1-".
            string annonce = "Client " + clients.Count + "-", ligne = Attendre(annonce);
            Assert.EndsWith(" connecté...", ligne);
            // For "Client 2-h-51234 connecté..." the name is "h-51234".
            string nom = ligne.Substring(ligne.IndexOf(annonce) + annonce.Length).Replace(" connecté...", "");
            return (client, nom);
        }

        public string Journal(string nom) {
            // FileShare.ReadWrite lets the file open even while the server still has it open for
            // writing.
            using var flux = new FileStream(Path.Combine(Dossier, nom + ".txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(flux).ReadToEnd();
        }

        /// <summary>
        /// False if the process is still running after the delay.
        /// </summary>
        public bool Fini() => Processus.WaitForExit((int)delai.TotalMilliseconds);

        public void Dispose() {
            if (!Processus.HasExited) {
                // Writing quit can throw IOException once the pipe is gone; the kill after the
                // delay then ends the process.
                try { Taper("quit"); } catch (IOException) { }
                if (!Fini()) Processus.Kill(true);
            }
            // Waiting without a timeout ensures the process is gone before its working folder is
            // deleted.
            Processus.WaitForExit();
            clients.ForEach(c => c.Dispose());
            try { Directory.Delete(Dossier, true); } catch (IOException) { }
        }
    }
}
