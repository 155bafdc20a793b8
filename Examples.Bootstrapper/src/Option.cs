using System.Collections;

namespace Examples.Bootstrapper
{
    public class Option
    {
        public Option(string[] args)
        {
            Hashtable hashtable = new Hashtable();
            // A duplicate argument after normalising, like "/q" and "-q", keeps the last original.
            foreach (string s in args)
            {
                // strip away all variants of command line formatters and just get the argument
                string arg = s.ToLower().Replace("/", "").Replace("-", "").Replace(@"\", "");
                // put the original argument with the key of the sanitized string for comparison
                hashtable[arg] = s;
            }

            // A silent switch also means install.
            if (hashtable["silent"] != null ||
                hashtable["quiet"] != null ||
                hashtable["q"] != null ||
                hashtable["s"] != null)
            {
                Install = true;
                Silent = true;
            }

            // STANDARD INSTALL
            if (hashtable["install"] != null ||
                hashtable["package"] != null ||
                hashtable["update"] != null ||        
                hashtable["auto"] != null)        
            {
                Install = true;
            }            

            // Uninstall can be set together with Install; ChoosePlan checks Uninstall first.
            if (hashtable["uninstall"] != null)
            {
                Uninstall = true;
            }                        
        }

        public bool Uninstall { get; set; }
        public bool Install { get; set; }
        public bool Silent { get; set; }
    }
}
