/*
 * Entry point that shows a localized prompt with up to three buttons and returns the user's choice
 * as the process exit code. It finds a PNG logo beside the executable and stores paths in shared
 * static fields that the form reads. It then loads MessageUIConfig.xml from the same folder, reads
 * a timeout and the text block for the user's UI language, and runs the form. Codes 20 to 22 mark
 * failures inside Main; otherwise the form's Result is returned.
 */
using System;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Windows.Forms;
using System.Globalization;

namespace VALRORIOMessageUI
{
    /// <summary>
    /// Main fills these once at startup, and MyForm reads LogoPath, so they must be set before the
    /// form is built.
    /// </summary>
    static class GlobaleVariables
    {
        public static string exePath;
        public static string directory;
        public static string LogoPath;
    }

    class MessageUI
    {
        [STAThread]
        static int Main()
        {
            try
            {
                Fonction.LOG("Start : MessageUI.exe");

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                
                // Get .png file path
                Fonction.LOG("Get png File and Set Globales variables");
                
                try
                {
                    GlobaleVariables.exePath = Assembly.GetExecutingAssembly().Location;
                    GlobaleVariables.directory = Path.GetDirectoryName(GlobaleVariables.exePath);
                    // Takes the first PNG the directory listing returns; with none, the indexing
                    // throws and the catch returns 21.
                    GlobaleVariables.LogoPath = Directory.GetFiles(GlobaleVariables.directory, "*.png")[0];
                }
                catch (Exception)
                {
                    Fonction.LOG("No Png file found");
                    return 21;
                }

                Fonction.LOG("Importation : MessageUIConfig.xml");

                // XML loading
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(GlobaleVariables.directory + "\\MessageUIConfig.xml");

                // TimeOut extract
                int timeout = 10;
                XmlNode timeoutNode = xmlDoc.SelectSingleNode("//TimeOut");
                if (timeoutNode != null)
                {
                    // The value is in minutes and defaults to 10 when the element is absent; text
                    // that is not an integer throws, and Main returns 20.
                    timeout = int.Parse(timeoutNode.InnerText);
                }
                Fonction.LOG($"TimeOut Value : {timeout}");

                // Get user language
                string lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                Fonction.LOG("User Language : " + lang);

                // With a French UI culture, lang is "fr" and the query matches a Language element
                // whose id is fr; if there is none, the block with id default is tried.
                XmlNode languageNode = xmlDoc.SelectSingleNode("//Language[@id='" + lang + "']");
                if (languageNode == null)
                {
                    languageNode = xmlDoc.SelectSingleNode("//Language[@id='default']");
                }
                if (languageNode == null)
                {
                    Fonction.LOG("Language not found in XML.");
                    return 22;
                }
                Fonction.LOG("Language found in XML : " + lang);

                // Extract
                string WindowsTitle = languageNode["WindowsTitle"].InnerText;
                // If any of these child elements is missing, the indexer yields null and the
                // NullReferenceException ends in the outer catch with 20; an empty element gives
                // empty text instead, which hides that button.
                string Title = languageNode["Title"].InnerText;
                string SubTitle = languageNode["SubTitle"].InnerText;
                string Message = languageNode["Message"].InnerText;
                string Button1 = languageNode["Button1"].InnerText;
                string Button2 = languageNode["Button2"].InnerText;
                string Button3 = languageNode["Button3"].InnerText;

                // Launch Form
                Fonction.LOG("Start Form : " + lang);
                MyForm form = new MyForm(WindowsTitle, Title, SubTitle, Message, Button1, Button2, Button3, timeout);
                // Blocks until the form closes; Result is then read as the exit code. A form that
                // failed to build is already closed and disposed, so it is not run.
                if (!form.IsDisposed)
                    Application.Run(form);

                Fonction.LOG("Result  : " + form.Result.ToString());
                return form.Result;
            }
            catch (Exception ex)
            {
                Fonction.LOG(ex.ToString());
                // Any exception not handled earlier, including a missing or malformed XML file,
                // ends here with exit code 20.
                return 20;
            }
        }
    }
}
