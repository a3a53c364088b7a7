/*
 * Appends timestamped trace lines to a log file in the install target directory during setup. It
 * makes sure a folder named after the product exists under the common application data folder. If
 * that folder holds no ".date" file, it creates one empty marker file there. Before uninstall it
 * deletes the same log file. After the first failed log write, logging stops and one message box
 * is shown.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Security.Permissions;
using System.Windows.Forms;

namespace SetupCustomAction
{
    /// <summary>
    /// RunInstaller(true) lets installer tooling find and run this class as a custom action.
    /// </summary>
    [RunInstaller(true)]
    public class Installer : System.Configuration.Install.Installer
    {
        #region Fields

        private const string ProductName = "Gif Recorder";
        string _logFile = "agrsetuptrace.txt";
        /// <summary>
        /// Set on the first failed log write, so later calls return at once instead of showing a
        /// message box each time.
        /// </summary>
        private bool _setupLogFailed;
        private IContainer components;

        #endregion

        #region Constructor

        public Installer()
        {
            InitializeComponent();
        }

        #endregion

        #region Methods

        [SecurityPermission(SecurityAction.Demand)]
        public override void Install(IDictionary savedState)
        {
            WriteLogText("Setup started");
            base.Install(savedState);
            WriteLogText("End base.Install");

            try
            {
                string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ProductName);
                if (!Directory.Exists(directory))
                {
                    WriteLogText("CreateDirectory " + directory);
                    Directory.CreateDirectory(directory);
                }

                // An existing marker is kept, so a reinstall neither adds a second one nor
                // replaces it.
                string[] markerFiles =  Directory.GetFiles(directory, "*.date");
                if (markerFiles.Length == 0)
                {
                    string fullFilename = Path.Combine(directory, DateToFileName());
                    try
                    {
                        WriteLogText("Create file " + fullFilename);
                        // The stream is disposed at once to release the handle, and the empty
                        // catch lets setup go on if the marker cannot be made.
                        File.Create(fullFilename).Dispose(); 
                    }
                    catch { }
                }
               
                WriteLogText("Setup successfully finished");
            }
            catch (Exception ex)
            {
                // Errors from the directory or marker steps are only logged, and Install does not
                // rethrow them.
                WriteLogText("Create file " + ex.Message);
            }
        }       

        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            base.OnBeforeUninstall(savedState);

            try
            {
                // The path is built by plain concatenation, so TargetDir must end with a
                // separator; it matches the path WriteLogText writes to.
                string logFile = this.Context.Parameters["TargetDir"].Trim() + _logFile;
                if (File.Exists(logFile))
                {
                    File.Delete(logFile);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        private static string DateToFileName()
        {
            // The substrings below need this date number to have at least five digits.
            string dateDigits = Convert.ToInt32(DateTime.Now.ToOADate()).ToString();
            
            // D6 pads to six digits, for example 42 becomes "000042".
            string randomDigits = new Random().Next(0, 1000000).ToString("D6");
            // Random digits, read last to first, alternate with date digits in the order 4, 0, 3,
            // 1, 2; random "123456" with date "45678" gives "68544735261.date".
            return(randomDigits.Substring(5, 1) + dateDigits.Substring(4, 1) + randomDigits.Substring(4, 1) +
                dateDigits.Substring(0, 1) + randomDigits.Substring(3, 1) + dateDigits.Substring(3, 1) + randomDigits.Substring(2, 1) +
                dateDigits.Substring(1, 1) + randomDigits.Substring(1, 1) + dateDigits.Substring(2, 1) + randomDigits.Substring(0, 1) + ".date");
        }

        private void WriteLogText(string text, bool addTime = true)
        {
            if (_setupLogFailed) return;

            string logFile = this.Context.Parameters["TargetDir"].Trim() + _logFile;

            try
            {
                if (addTime) text = DateTime.Now.ToString("MM/dd HH:mm:ss") + "    " + text;
                // The true argument appends, so each call adds one line to the log.
                using (StreamWriter outputFile = new StreamWriter(logFile, true))
                {
                    outputFile.WriteLine(text);
                }                
            }
            catch (Exception ex)
            {
                _setupLogFailed = true;
                MessageBox.Show("Setup failed to create log file" + Environment.NewLine + ex.ToString());
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Owned components are released only on an explicit Dispose, not during finalization.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }

        #endregion
    }
}
