using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Threading;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Chap9 {
    /// <summary>
    /// Generic TCP server: accepts any number of clients, shows and logs every line each one sends,
    /// and lets the console user list, message, close or drop them all. All client state lives in
    /// one shared list guarded by one lock object.
    /// </summary>
    public class ServeurTcpGenerique {
        public const string syntaxe = "Syntaxe : ServeurGénérique Port";

        public static void Main(string[] args) {
            // Vérification du nombre de paramètres
            if (args.Length != 1) {
                // affichage syntaxe correcte
                Console.WriteLine(syntaxe);
                // terminer
                Environment.Exit(1);
            }
            int port = 0;
            // TryParse failure and zero or negative ports exit with code 2. A port above 65535
            // passes here and makes the TcpListener constructor throw inside the try below
            // instead, which gives code 3.
            if ((!int.TryParse(args[0], out port)) || port <= 0) {
                // arreter
                Console.WriteLine("{0} : {1}Port incorrect", syntaxe, Environment.NewLine);
                Environment.Exit(2);
            }
            // objet local 
            TcpListener serveur = null;
            // The same list and the same lock object are handed to every Client and to the console
            // thread. Any read or change of the list must hold verrou.
            List<Client> listeClients = new List<Client>();
            // objet de verrouillage
            Object verrou = new Object();
            // Ids start at 1, only grow and are never reused, so an id typed after a close finds
            // nothing.
            int clientIndex = 0;
            try {
                // création du serveur
                serveur = new TcpListener(IPAddress.Any, port);
                // lancement
                serveur.Start();
                // message
                Console.WriteLine("server : Serveur générique lancé sur le port {0}",
                    serveur.LocalEndpoint);
                // lancement du thread de commande
                ThreadPool.QueueUserWorkItem(new
                    WaitCallback(ReadConsole), new ListOfClients() {
                        Clients = listeClients,
                        Verrou = verrou
                    });
                // boucle sans fin
                while (true) {
                    // Attente d'une connexion
                    Console.WriteLine("server : Attente d'un client...");
                    // récupération du client
                    TcpClient client = serveur.AcceptTcpClient();
                    // récupération de la chaine de caractères correspondant à 
                    // l'adresse du client avec le port
                    string nomClient = client.Client.RemoteEndPoint.ToString();
                    // Création d'une chaine de caractères simple avec le nom de l'hote et 
                    // le port
                    Regex regexAdresse = new Regex(@"^(\S+?)\:(\S+?)$");
                    Match matchAdresse = regexAdresse.Match(nomClient);
                    string hote = matchAdresse.Groups[1].Value;
                    try {
                        // Reverse lookup of the address. When it fails, the SocketException leaves
                        // hote as the bare address.
                        IPHostEntry hoteEntre = Dns.GetHostEntry(matchAdresse.Groups[1].Value);
                        hote = hoteEntre.HostName;
                    }
                    catch (SocketException) {
                        // une adresse sans nom garde son adresse
                    }
                    nomClient = string.Format("{0}-{1}", hote, matchAdresse.Groups[2].Value);
                    // ce nom va servir à créer un fichier de log propre à ce client                    
                    StreamWriter logger;
                    try {
                        // Created in the working directory. An existing file with the same name is
                        // overwritten.
                        logger = new StreamWriter(nomClient + ".txt");
                    }
                    catch (Exception e) {
                        // sans fichier de log ce client est refusé, le serveur attend le suivant
                        Console.WriteLine("server : l'erreur suivante s'est produite : {0}", e.Message);
                        client.Close();
                        // clientIndex has not been incremented yet, so a refused client uses no id
                        // and the next accepted one gets the following number.
                        continue;
                    }
                    // écriture auto dans le fichier
                    logger.AutoFlush = true;
                    // flux de sortie pour le client (utilisation de GetStream pour exploiter plus tard write et 
                    // pas WriteLine)
                    StreamWriter writer = new StreamWriter(client.GetStream());
                    // écriture auto dans le flux
                    writer.AutoFlush = true;
                    // Changed only here, on the accept thread, so it needs no lock.
                    clientIndex++;
                    Client objetClient = new Client {
                        Id = clientIndex,
                        Name = nomClient,
                        Canal = client,
                        Logger = logger,
                        Writer = writer,
                        Clients = listeClients,
                        Verrou = verrou
                    };
                    // ajout du client dans la liste des clients
                    AddClient(listeClients, objetClient);
                    // message pour l'utilisateur
                    Console.WriteLine("server : Client {0}-{1} connecté...", objetClient.Id, objetClient.Name);
                    // poster un thread de traitement des messages recus
                    ThreadPool.QueueUserWorkItem(new
                        WaitCallback(Receive), objetClient);
                    // retourner attendre un nouveau client dans la boucle
                }
            }
            catch (Exception e) {
                Console.WriteLine("server : l'erreur suivante s'est produite : {0}", e.Message);
                // This return does not end the process with this code by itself. The finally calls
                // Quit, which exits with Environment.ExitCode, so 3 is what the process reports.
                Environment.ExitCode = 3;
                return;
            }
            // bloc finally
            finally {
                // libérer le serveur
                if (serveur != null) {
                    // The accept loop is left only through an exception, so this finally runs only
                    // on that path.
                    serveur.Stop();
                }
                // quitter la boucle et mettre fin
                Quit(new ListOfClients() {
                    Clients = listeClients,
                    Verrou = verrou
                });
            }
        }

        /// <summary>
        /// Méthode qui sert à rajouter un client dans la liste
        /// en garantissant que pendant cette opération, la liste ne peut 
        /// pas être consultée
        /// </summary>
        /// <param name="clients">Liste des clients</param>
        /// <param name="client">client</param>
        private static void AddClient(List<Client> clients, Client client) {
            // un premier thread vient d'entrer en exécution
            object verrou = client.Verrou;
            // Taken so that the console thread and the receive threads never walk the list while
            // it grows.
            Monitor.Enter(verrou);
            try {
                clients.Add(client);
            }
            finally {
                Monitor.Exit(verrou);
            }
        }

        // méthode qui implémente le lancement d'un thread pour la manipulation des commandes tapées
        // en console
        private static void ReadConsole(Object data) {
            // il faut récupérer nos collections du monde réel
            ListOfClients collection = data as ListOfClients;
            // processus
            Help();
            // expression regulière commande
            Regex regexCommande = new Regex(@"^\s*(\S+)");
            bool quitter = false;
            while (!quitter) {
                // message d'échange 
                Console.Write("user : ");
                // fin de l'entrée (Ctrl-D) : comme quit
                string instruction = Console.ReadLine() ?? "quit";
                // analyse de la commande
                Match matchCommande = regexCommande.Match(instruction);
                // A blank or whitespace-only line fails the match and shows the help again. End of
                // input was turned into "quit" above, so closing standard input stops the server.
                if (!matchCommande.Success) {
                    // aide 
                    Help();
                    continue;
                }

                // selon la commande
                switch (matchCommande.Groups[1].Value.ToLower()) {
                    // Quitter l'application
                    case "quit":
                        // The word was lower-cased, so "QUIT" lands here too. Quit ends the
                        // process and never comes back to this loop.
                        Quit(collection);
                        break;
                    case "close":
                        Close(instruction, collection);
                        break;
                    case "list":
                        List(instruction, collection);
                        break;
                    case "send":
                        Send(instruction, collection);
                        break;
                    default:
                        Console.WriteLine("server : Commande erronée");
                        break;
                }
            }
        }
        // méthode utilisé pour quitter l'application - toutes les connexions sont coupées et
        // le logs sont clos
        private static void Quit(ListOfClients listOfClients) {
            // première entrée dans listOfClients
            object verrou = listOfClients.Verrou;
            // Held during the foreach so that a receive thread, whose cleanup also needs verrou,
            // cannot remove entries mid-iteration.
            Monitor.Enter(verrou);
            try {
                // Clients stay in the list. Closing each socket is what makes each Receive loop
                // end.
                foreach (var client in listOfClients.Clients) {
                    // fermer les flux en écriture vers le client ce qui met fin à la boucle
                    // de lecture asynchrone 
                    client.Logger.Dispose();
                    client.Writer.Dispose();
                    // fermer les connexions
                    client.Canal.Close();
                }
            }
            finally {
                Monitor.Exit(verrou);
            }
            // mettre fin au serveur
            Console.WriteLine("server : fin du service");
            // Exits with 0 after a console quit, or with the 3 set in Main when the listener
            // failed.
            Environment.Exit(Environment.ExitCode);
        }

        // pour la commande d'envoi d'un message
        private static void Send(string commande, ListOfClients listOfClients) {
            // expression régulière pour analyser la commande
            Regex regexCommande = new Regex(@"^\s*(\S+)\s*(\d+)\s*\[(.*?)\]\s*$");
            // test
            Match matchCommande = regexCommande.Match(commande);
            // Expects a word, an id and bracketed text: "send 1 [Hello Client]" gives id 1 and
            // message "Hello Client". The text may be empty or contain "]", since it runs up to
            // the last "]" before the end: "send 1 [a] b]" gives "a] b". A missing bracket, as in
            // "send 1", fails here.
            if (!matchCommande.Success) {
                Console.WriteLine("server : Commande erronée...");
                return;
            }
            // Id du client visé
            int.TryParse(matchCommande.Groups[2].Value, out int idClient);
            // message à transmettre
            string message = matchCommande.Groups[3].Value;
            // on recherche le client
            Client client = GetClient(idClient, listOfClients);
            // est ce un client connu ?
            if (client == null) {
                // An id too large for int makes TryParse leave 0. No client ever has id 0, so such
                // an id ends up here as unknown.
                Console.WriteLine("server : Ce client n'existe pas...");
                return;
            }
            //envoyer le message 
            try {
                // Writer has AutoFlush, so the line and its newline go out now. A dead connection
                // shows up as an exception here.
                client.Writer.WriteLine(message);
                // log local
                client.Logger.WriteLine(string.Format("--> [{0}]", message));
            }
            catch (Exception) {
                // supprimer le client
                Console.WriteLine("server : Perte de la connexion avec le client {0}", idClient);
                // Close takes verrou and looks the client up again, so it does nothing if the
                // receive thread already removed this client.
                Close(client);
            }
        }

        // commande list
        private static void List(string commande, ListOfClients listOfClients) {
            // expression régulière pour analyser la commande
            Regex regexCommande = new Regex(@"^\s*(\S+)\s*$");
            // test
            Match matchCommande = regexCommande.Match(commande);
            // Anything after the word, as in "list 3", is rejected.
            if (!matchCommande.Success) {
                Console.WriteLine("server : Commande erronée...");
                return;
            }

            if (listOfClients.Clients.Count == 0) {
                Console.WriteLine("server : la liste des clients est vide...");
                return;
            }

            // entrée dans la section verrou
            object verrou = listOfClients.Verrou;
            Monitor.Enter(verrou);
            // affichage 
            try {
                foreach (var cl in listOfClients.Clients) {
                    Console.WriteLine("server : id={0}-name={1}", cl.Id, cl.Name);
                }
            }
            // sortie de la section verrou
            finally {
                Monitor.Exit(verrou);
            }
        }

        // méthode de fermeture de la connexion d'un client
        private static void Close(string commande, ListOfClients listOfClients) {
            // expression régulière pour analyser la commande
            Regex regexCommande = new Regex(@"^\s*(\S+)\s*(\d+)\s*");
            // test
            Match matchCommande = regexCommande.Match(commande);
            // There is no end anchor, so text after the id is ignored: "close 2 now" closes client
            // 2.
            if (!matchCommande.Success) {
                Console.WriteLine("server : Commande erronée...");
                return;
            }

            // récupérer la valeur de l'id
            int.TryParse(matchCommande.Groups[2].Value, out int idClient);

            // As in Send, an id that overflows int becomes 0, which matches no client.
            Client unClient = GetClient(idClient, listOfClients);
            // client connu ?
            if (unClient == null) {
                Console.WriteLine("server : Ce client n'existe pas...");
                return;
            }
            Close(unClient);
        }

        // surcharge de close
        private static void Close(Client client) {
            // entrée dans la section verrou
            object verrou = client.Verrou;
            // Monitor is re-entrant. Receive calls this while already holding verrou, and
            // GetClient below enters it again on the same thread.
            Monitor.Enter(verrou);
            // traitement
            try {
                // attention au client!! il est référencé 
                client = GetClient(client.Id, new ListOfClients() {
                    Clients = client.Clients,
                    Verrou = client.Verrou
                });

                // Null once another path has removed the client. In that case nothing is closed or
                // printed again.
                if (client != null) {
                    // fermeture du logger
                    client.Logger.Dispose();
                    // fermeture du flux en écriture vers le client
                    client.Writer.Dispose();
                    // fermeture de la connexion avec le client
                    client.Canal.Close();
                    // suppression du client
                    client.Clients.Remove(client);
                    Console.WriteLine("server : Connexion client {0} fermée...", client.Id);
                }
            }
            // sortie de la section de verrou
            finally {
                // sort de la section verrou
                Monitor.Exit(verrou);
            }
        }

        // aide
        private static void Help() {
            Console.WriteLine("server : Commandes disponibles : [list, send id [texte], close id, quit]");
        }


        // fonction de reception des messages recus à partir d'un client
        public static void Receive(Object data) {
            // réception d'une ligne envoyée par le client
            string line = null;
            // les instances du monde réel
            Client client = data as Client;
            // Main always queues this with a Client.
            TcpClient canal = client.Canal;
            StreamWriter logger = client.Logger;
            try {
                // remplacement par l'utilisation de using 
                using (canal) {
                    // récupération de la chaine de caractères correspondant à 
                    // l'adresse du client avec le port avant la mise en service du stream
                    // faute de quoi la connexion n'est plus accessible (référence aux méthodes Socket.Connected, 
                    // Socket.RemoteEndPoint)
                    string nomClient = canal.Client.RemoteEndPoint.ToString();
                    // créer le flux de lecture des octets venant de la connexion
                    using (NetworkStream networkStream = canal.GetStream()) {
                        // créer le flux de lecture avec codage automatique depuis le flux de lecture des octets
                        using (StreamReader reader = new StreamReader(networkStream)) {
                            // boucle de lecture jusqu'à la fin du flux
                            while ((line = reader.ReadLine()) != null) {
                                // ReadLine returns null when the peer closes its side. Any
                                // exception, such as one from a socket shut by close or quit, goes
                                // to the catch. Both paths end in the finally below.
                                Console.WriteLine("client {0} : [{1}]", client.Id, line);
                                // écriture dans le logger
                                logger.WriteLine("<-- [{0}]", line);
                            }
                        }
                    }
                }
                return;
            }
            catch (Exception) {
                // on ne fait rien on quitte le thread en cours de route...
                return;
            }
            finally {
                // entrée dans la section verrou
                object verrou = client.Verrou;
                // After a close command the client is already gone from the list, so the loss
                // message shows only when the connection ended some other way.
                Monitor.Enter(verrou);
                try {
                    // attention le client est peut être supprimé par la fonction Quit
                    client = GetClient(
                        client.Id,
                        new ListOfClients() {
                            Clients = client.Clients, Verrou = client.Verrou
                        }
                    );
                    // si null, pas besoin de fermer quoi que ce soit
                    if (client != null) {
                        Console.WriteLine("server : Perte de la connexion avec le client {0}", client.Id);
                        // com à partir du client
                        Close(client);
                    }
                }
                // sortie de la section verrou
                finally {
                    Monitor.Exit(verrou);
                }
            }
        }

        // méthode utilitaire pour rechercher un client dans la liste
        private static Client GetClient(int idClient, ListOfClients listOfClients) {
            // index courant dans la liste
            int indexCurrent = 0;
            // liste des clients
            List<Client> maListe = listOfClients.Clients;
            // client trouvé
            Client unClient = null;
            // premier thread entré dans la section verrou
            object verrou = listOfClients.Verrou;
            // Callers may already hold verrou, and re-entering it on the same thread is allowed.
            // Ids are unique, so at most one client matches; null means none does.
            Monitor.Enter(verrou);
            try {
                // tant qu'on a pas trouvé le client et qu'on n'est pas en bout de liste
                while ((unClient == null) && indexCurrent < maListe.Count) {
                    // si la valeur d'id est rencontrée on a trouvé le client
                    if (maListe[indexCurrent].Id == idClient)
                        unClient = maListe[indexCurrent];
                    // sinon on décale l'index
                    else
                        indexCurrent++;
                }
            }
            finally {
                // quitter la section verrou
                Monitor.Exit(verrou);
            }
            // retourne le client ou null
            return unClient;
        }
    }
    // classe interne réelle client de notre serveur
    class Client {
        // propriétés pour le nom, le client tcp, le logger et le flux d'écriture
        public string Name { get; set; }
        /// <summary>
        /// Canal, Logger and Writer are closed together by Close or Quit. Logger has AutoFlush, so
        /// the log file on disk follows each line.
        /// </summary>
        public TcpClient Canal { get; set; }
        public StreamWriter Logger { get; set; }
        public StreamWriter Writer { get; set; }

        // c'est pertinent de mettre un champ de verrouillage ici
        // en terme de cohérence des données
        // les objets qui ne sont pas des types de base sont passé par
        // adresse
        public int Id;
        /// <summary>
        /// Shared with every other client and with the console thread. Touch it only while holding
        /// Verrou, which is also the same object for all clients.
        /// </summary>
        public List<Client> Clients;
        public Object Verrou;
    }

    // classe interne pour notre ensemble d'objet du monde réel utilisé pour lancer le thread de gestion des commandes
    class ListOfClients {
        /// <summary>
        /// The pair handed to the console thread and to GetClient: the shared list and the lock
        /// that guards it.
        /// </summary>
        public List<Client> Clients;
        public Object Verrou;
    }
}
