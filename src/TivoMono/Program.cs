/*
 * Console entry point that loads settings.xml into a shared XmlDocument and wires three delegates
 * so the TivoDotNet engine reads and writes its options through that document. It then maps
 * command-line switches onto engine flags, starts the engine, and blocks until it should stop.
 * Blocking waits either on the engine's stopped handle or on a Q keypress, and Stop runs
 * afterwards. Every option write saves the whole file at once.
 */
using System;
using System.Xml;

namespace TivoMono
{
    class Program
    {
        /// <summary>
        /// Shared by Main and the option callbacks, so it must be loaded before Start, when the
        /// engine may call them.
        /// </summary>
        static XmlDocument settings = new XmlDocument();

        static void Main(string[] args)
        {
            TiVoDotNetBase.TivoDotNet tdn = new TiVoDotNetBase.TivoDotNet();
            // With no resolver, external DTDs and entities are not fetched while loading.
            settings.XmlResolver = null;
            settings.Load("settings.xml");
            tdn.setOptionString = new TiVoDotNetBase.TivoDotNet.SetOptionString(SetOptionString);
            tdn.setOptionInt = new TiVoDotNetBase.TivoDotNet.SetOptionInt(SetOptionInt);
            tdn.getOption = new TiVoDotNetBase.TivoDotNet.GetOption(GetOption);

            if (Array.IndexOf(args, "--verbose") > -1 || Array.IndexOf(args, "-v") > -1)
            {
                tdn.verbose = true;
            }
            if (Array.IndexOf(args, "--noterminal") > -1 || Array.IndexOf(args, "-n") > -1)
            {
                tdn.noterm = true;
            }
            double fudgeFactor = 1.04;
            if (Array.IndexOf(args, "--fudge") > -1)
            {
                if (args.Length > Array.IndexOf(args, "--fudge") + 1)
                {
                    fudgeFactor = Convert.ToDouble(args[Array.IndexOf(args, "--fudge") + 1]);
                }
                else
                {
                    tdn.VerboseLog("[Program::Main] malformed commandline!");
                }
            }
            else if (Array.IndexOf(args, "-f") > -1)
            {
                if (args.Length > Array.IndexOf(args, "-f") + 1)
                {
                    fudgeFactor = Convert.ToDouble(args[Array.IndexOf(args, "-f") + 1]);
                }
                else
                {
                    tdn.VerboseLog("[Program::Main] malformed commandline!");
                }
            }
            tdn.DisableNoTranscode = false;
            if (Array.IndexOf(args, "--alwaystranscode") > -1 || Array.IndexOf(args, "-a") > -1)
            {
                tdn.DisableNoTranscode = true;
            }
            tdn.DisableDetails = false;
            if (Array.IndexOf(args, "--nodetails") > -1 || Array.IndexOf(args, "-d") > -1)
            {
                tdn.DisableDetails = true;
            }
            tdn.DisableMultiNICStuff = false;
            if (Array.IndexOf(args, "--nomultinic") > -1 || Array.IndexOf(args, "-m") > -1)
            {
                tdn.DisableMultiNICStuff = true;
            }
            tdn.SizeFudge = fudgeFactor;

            tdn.Start();
            
            // With no terminal, Main blocks until the engine signals stopped.
            if (tdn.noterm)
                tdn.stopped.WaitOne();
            else
            {
                Console.WriteLine("System started!\nPress Q to exit");
                char keypress;
                keypress = Console.ReadKey(true).KeyChar;
                // Any key other than Q or q is read and ignored.
                while (keypress != 'Q' && keypress != 'q')
                {
                    keypress = Console.ReadKey(true).KeyChar;
                }
            }


            tdn.Stop();
        }

        public static void SetOptionString(string option, string value)
        {
            XmlNode node = null;
            // GetElementsByTagName searches the whole document, so the first match at any depth is
            // used.
            XmlNodeList items = settings.GetElementsByTagName(option);
            if (items.Count == 0)
            {
                node = settings.CreateElement(option);
                // New options go under the first TiVoMono element, which the file must already
                // contain.
                settings.GetElementsByTagName("TiVoMono")[0].AppendChild(node);
            }
            else
            {
                node = items[0];
            }
            node.InnerText = value;

            // The whole file is rewritten on every call.
            settings.Save("settings.xml");
        }

        public static void SetOptionInt(string option, int value)
        {
            XmlNode node = null;
            XmlNodeList items = settings.GetElementsByTagName(option);
            if (items.Count == 0)
            {
                node = settings.CreateElement(option);
                settings.GetElementsByTagName("TiVoMono")[0].AppendChild(node);
            }
            else
            {
                node = items[0];
            }
            // Stored as decimal text, so GetOption returns it as a string, not an int.
            node.InnerText = value.ToString();

            settings.Save("settings.xml");
        }

        /// <summary>
        /// Returns null when the option is absent, and otherwise the element's text.
        /// </summary>
        public static Object GetOption(string option)
        {
            XmlNode node = null;
            XmlNodeList items = settings.GetElementsByTagName(option);
            if (items.Count == 0)
                return null;
            else
                node = items[0];
            return node.InnerText;
        }
    }
}
