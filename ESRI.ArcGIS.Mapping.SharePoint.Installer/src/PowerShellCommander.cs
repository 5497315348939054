using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;

namespace ESRI.ArcGIS.Mapping.SharePoint.Installer
{
    class PowerShellCommander
    {
        /// <summary>
        /// Hidden constructor to prevent instance creation
        /// </summary>
        private PowerShellCommander()
        {
        }

        /// <summary>
        /// Run PowerShell scripts.
        /// </summary>
        /// <param name="scripts">The scripts to run.</param>
        /// <returns>the result</returns>
        public static string Run(List<string> scripts)
        {
            // The instance is never disposed here, so its runspace lives until finalization.
            PowerShell PowerShellCommand = PowerShell.Create();
            // The snap-in is added only when not already loaded, since adding it twice would write
            // an error and make the run throw.
            PowerShellCommand.AddScript(@"
if ((Get-PSSnapin Microsoft.SharePoint.PowerShell -ErrorAction SilentlyContinue) -eq $null) 
{
    Add-PSSnapin Microsoft.SharePoint.PowerShell
}");
            // All scripts share one pipeline and run in order after the snap-in check.
            scripts.ForEach(script => PowerShellCommand.AddScript(script));
            Collection<PSObject> PSOutput = PowerShellCommand.Invoke();
            // Any error record, even a non-terminating one, counts as failure; only the first
            // error's text is thrown.
            if (PowerShellCommand.Streams.Error.Count() == 0)  // script succeeded
            {
                if (PSOutput.Count == 0)
                {
                    return string.Empty;
                }
                else
                {
                    // Only the first output object is returned; later output is discarded.
                    return PSOutput[0].ToString(); ;
                }
            }
            else
            {
                throw new System.Exception(PowerShellCommand.Streams.Error[0].ToString());
            }
        }

        /// <summary>
        /// Run PowerShell commands.
        /// </summary>
        /// <param name="scripts">The cmdlet(s) to run.</param>
        /// <returns>the result</returns>
        public static string Run(string[] scripts)
        {
            return Run(scripts.ToList());
        }
    }
}
