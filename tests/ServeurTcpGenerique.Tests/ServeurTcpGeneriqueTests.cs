/*
 * xUnit tests that drive the server only through its console and TCP sockets, using Serveur to
 * start it, type commands, wait for output lines and read per-client logs. Each test starts its
 * own process on its own port and disposes it at the end, so no server state carries from one test
 * to another. They cover startup errors with exit codes 1, 2 and 3, display and logging of client
 * lines, the list, send and close commands, a client leaving, quit or end of input ending with
 * code 0, and help or refusal of unknown words.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Chap9.Tests {
    public class ServeurTcpGeneriqueTests {
        /// <summary>
        /// ReadLine on this reader returns null once the server closes the connection, which
        /// several tests use as proof of disconnection.
        /// </summary>
        static StreamReader Lecteur(TcpClient client) => new StreamReader(client.GetStream());

        [Fact]
        public void Demarrage_refuse_un_argument_absent_ou_un_port_incorrect_ou_occupe() {
            // No arguments at all: the empty params array leaves only the dll path on the command
            // line.
            using (var serveur = new Serveur()) {
                serveur.Attendre("Syntaxe : ServeurGénérique Port");
                Assert.True(serveur.Fini());
                Assert.Equal(1, serveur.Processus.ExitCode);
            }
            // "abc" does not parse and "0" is refused; both end with code 2.
            foreach (var port in new[] { "abc", "0" }) {
                using var serveur = new Serveur(port);
                serveur.Attendre("Port incorrect");
                Assert.True(serveur.Fini());
                Assert.Equal(2, serveur.Processus.ExitCode);
            }
            // Holding a listener on this port makes the server's own bind fail, giving code 3.
            var occupe = new TcpListener(IPAddress.Any, 0);
            occupe.Start();
            try {
                using var serveur = new Serveur(((IPEndPoint)occupe.LocalEndpoint).Port.ToString());
                serveur.Attendre("l'erreur suivante s'est produite");
                Assert.True(serveur.Fini());
                Assert.Equal(3, serveur.Processus.ExitCode);
            }
            finally {
                occupe.Stop();
            }
        }

        [Fact]
        public void Les_lignes_d_un_client_sont_affichees_et_journalisees() {
            using var serveur = Serveur.Lancer();
            var (client, nom) = serveur.Connecter();
            // The announced name ends with "-" followed by the client's local port.
            Assert.EndsWith("-" + ((IPEndPoint)client.Client.LocalEndPoint).Port, nom);
            var ecrivain = new StreamWriter(client.GetStream()) { AutoFlush = true };
            ecrivain.WriteLine("bonjour");
            ecrivain.WriteLine("Au revoir");
            serveur.Attendre("client 1 : [bonjour]");
            serveur.Attendre("client 1 : [Au revoir]");
            // Jusqua retries because the log may be written after the console line; incoming lines
            // are logged as "<-- [text]" with "\n" endings.
            Serveur.Jusqua(() => serveur.Journal(nom) == "<-- [bonjour]\n<-- [Au revoir]\n", "journal de " + nom);
            // un journal impossible à créer refuse ce client seul
            int port = Serveur.PortLibre();
            // A directory takes the path the next client's log would use: the first name up to its
            // last '-' plus the chosen port, e.g. "h-51234" and port 51300 give "h-51300.txt".
            Directory.CreateDirectory(Path.Combine(serveur.Dossier, nom.Remove(nom.LastIndexOf('-') + 1) + port + ".txt"));
            using var refuse = new TcpClient(new IPEndPoint(IPAddress.Loopback, port)) { ReceiveTimeout = 10000 };
            refuse.Connect(IPAddress.Loopback, serveur.Port);
            serveur.Attendre("l'erreur suivante s'est produite");
            // A null read shows the server closed only this connection, while the steps below show
            // it keeps serving.
            Assert.Null(Lecteur(refuse).ReadLine());
            // 127.0.0.2 n'a pas de nom ici : le client est servi sous son adresse
            var (sansNom, nomSansNom) = serveur.Connecter(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
            new StreamWriter(sansNom.GetStream()) { AutoFlush = true }.WriteLine("salut");
            serveur.Attendre("client 2 : [salut]");
            Serveur.Jusqua(() => serveur.Journal(nomSansNom) == "<-- [salut]\n", "journal de " + nomSansNom);
        }

        [Fact]
        public void List_montre_les_clients_connectes_ou_une_liste_vide() {
            using var serveur = Serveur.Lancer();
            // Leading spaces and uppercase are both accepted for the command word.
            serveur.Taper("  list");
            serveur.Attendre("la liste des clients est vide...");
            var (_, premier) = serveur.Connecter();
            var (_, second) = serveur.Connecter();
            serveur.Taper("LIST");
            serveur.Attendre("id=1-name=" + premier);
            serveur.Attendre("id=2-name=" + second);
        }

        [Fact]
        public void Send_transmet_le_texte_tel_quel_et_le_journalise() {
            using var serveur = Serveur.Lancer();
            var (client, nom) = serveur.Connecter();
            serveur.Taper("send 1 [Hello Client]");
            // The text between the brackets arrives without them.
            Assert.Equal("Hello Client", Lecteur(client).ReadLine());
            // Outgoing lines are logged with "--> ".
            Serveur.Jusqua(() => serveur.Journal(nom).Contains("--> [Hello Client]"), "journal de " + nom);
            serveur.Taper("send 9 [x]");
            serveur.Attendre("Ce client n'existe pas...");
            serveur.Taper("send 1");
            serveur.Attendre("Commande erronée...");
        }

        [Fact]
        public void Close_coupe_la_connexion_du_client() {
            using var serveur = Serveur.Lancer();
            var (client, _) = serveur.Connecter();
            serveur.Taper("close 9");
            serveur.Attendre("Ce client n'existe pas...");
            serveur.Taper("close 1");
            serveur.Attendre("Connexion client 1 fermée...");
            // A null read confirms the server closed the socket.
            Assert.Null(Lecteur(client).ReadLine());
            serveur.Taper("list");
            serveur.Attendre("la liste des clients est vide...");
        }

        [Fact]
        public void Un_client_qui_part_est_retire_de_la_liste() {
            using var serveur = Serveur.Lancer();
            var (client, _) = serveur.Connecter();
            // Closing on the client side is what the server must detect as a lost connection.
            client.Close();
            serveur.Attendre("Perte de la connexion avec le client 1");
            serveur.Taper("list");
            serveur.Attendre("la liste des clients est vide...");
        }

        [Fact]
        public void Quit_coupe_tous_les_clients_et_termine_le_service() {
            using var serveur = Serveur.Lancer();
            var (premier, _) = serveur.Connecter();
            var (second, _) = serveur.Connecter();
            serveur.Taper("quit");
            serveur.Attendre("fin du service");
            Assert.Null(Lecteur(premier).ReadLine());
            Assert.Null(Lecteur(second).ReadLine());
            Assert.True(serveur.Fini());
            Assert.Equal(0, serveur.Processus.ExitCode);
            // la fin de l'entrée vaut quit
            using var autre = Serveur.Lancer();
            // Closing standard input gives the server end of input, which it treats as quit.
            autre.Processus.StandardInput.Close();
            autre.Attendre("fin du service");
            Assert.True(autre.Fini());
            Assert.Equal(0, autre.Processus.ExitCode);
        }

        [Fact]
        public void Une_ligne_vide_donne_l_aide_et_un_mot_inconnu_est_refuse() {
            using var serveur = Serveur.Lancer();
            // The startup help is still readable because Lancer rewound the cursor; the next wait
            // then needs the help printed again for the empty line.
            serveur.Attendre("Commandes disponibles");
            serveur.Taper("");
            serveur.Attendre("Commandes disponibles");
            serveur.Taper("bonjour");
            serveur.Attendre("Commande erronée");
        }
    }
}
