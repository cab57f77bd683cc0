/*
 * Starts the editor from the command line. It loads Config.xml, opens or creates the database file
 * under a configuration, converts it when another version and device type are asked for, and then
 * hands the database to the Transfer dialog. An existing file is first opened under the
 * configuration saved inside it, so its layout is known before any conversion. A converted or
 * newly created file is saved straight away, before the dialog is shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace QUANOFEN
{
    static class Program
    {
        /// <summary>
        /// Opens or creates the database FILE for a configuration and runs the Transfer dialog on it.
        /// Usage: QUANOFEN.exe FILE [VERSION DEVTYPE]
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            string configFile = Path.Combine(Application.StartupPath, "Config.xml");
            Config cfg = new Config();
            Database db = new Database();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // One argument must name an existing file. Three arguments may name a new file or an
            // existing one, because a new file can only be built once VERSION and DEVTYPE say
            // which layout to use.
            if ((args.Length != 1 && args.Length != 3) || (args.Length == 1 && !File.Exists(args[0])))
            {
                MessageBox.Show("Usage: QUANOFEN.exe FILE [VERSION DEVTYPE]" + Environment.NewLine + "A new FILE needs VERSION and DEVTYPE.");
                return;
            }

            string file = args[0];

            if (!cfg.LoadXML(configFile))
            {
                MessageBox.Show("Could not load " + configFile);
                return;
            }

            if (File.Exists(file))
            {
                // The file records the version and device type it was saved with, and those choose
                // the layout used to read it.
                KeyValuePair<string, string> saved = db.GetSavedConfig(file);
                if (!SetConfiguration(cfg, saved.Key, saved.Value))
                {
                    return;
                }
                // The database is laid out for cfg before LoadFile fills it, in the same order the
                // tests use.
                db.InitializeDatabase(cfg);
                db.LoadFile(file);
            }

            // Conversion or creation happens only when the requested pair differs from the
            // configuration now in cfg.
            if (args.Length == 3 && (args[1] != cfg.GetVersion() || args[2] != cfg.GetDevType()))
            {
                // A second Config is used so that cfg keeps the old layout, because
                // ConvertDatabase needs both the source and the target.
                Config newCfg = new Config();
                newCfg.LoadXML(configFile);
                if (!SetConfiguration(newCfg, args[1], args[2]))
                {
                    return;
                }

                // ConvertDatabase rewrites the loaded entries into the new layout, while a new
                // file gets the defaults of the new layout.
                if (File.Exists(file))
                {
                    db.ConvertDatabase(cfg, newCfg);
                }
                else
                {
                    db.InitializeDatabase(newCfg);
                }
                cfg = newCfg;
                db.SaveFile(file, cfg);
            }

            // The first callback saves the database the dialog hands back, using the final cfg.
            // The second callback, which the tests see run after a write to the unit, does nothing
            // here.
            Application.Run(new Transfer(db, new Device(), cfg, delegate(Database newDb) { newDb.SaveFile(file, cfg); }, delegate() { }));
        }

        private static bool SetConfiguration(Config cfg, string version, string devType)
        {
            if (cfg.SetConfiguration(version, devType))
            {
                return true;
            }

            // Both "version:devType" forms shown to the user match the format GetConfiguration
            // returns.
            MessageBox.Show("Configuration " + version + ":" + devType + " not found.");
            return false;
        }
    }
}
