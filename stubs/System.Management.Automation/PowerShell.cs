// Stand-in for System.Management.Automation.dll (Windows PowerShell): a small script runner for the
// statements the code sends (if/else over a command compared with $null, commands with -Name value and
// -Switch:$bool parameters) and the cmdlets it calls: Get-PSSnapin, Add-PSSnapin and the SharePoint
// snap-in's Update-SPAppCatalogConfiguration, carried out against the stand-in farm.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Management.Automation.Runspaces;
using Microsoft.SharePoint;

namespace System.Management.Automation
{
    public sealed class PowerShell : IDisposable
    {
        private const string SharePointSnapIn = "Microsoft.SharePoint.PowerShell";
        private static readonly Guid AppManagementFeatureId = new Guid("f8bea737-255e-4758-ab82-e34bb46f5828");
        private static readonly Regex IfStatement = new Regex(@"^\s*if\s*\((?<cond>.*)\)\s*\{(?<then>[^{}]*)\}(\s*else\s*\{(?<else>[^{}]*)\})?\s*$", RegexOptions.Singleline);
        private static readonly Regex Comparison = new Regex(@"^\s*\((?<cmd>.*)\)\s*-(?<op>eq|ne)\s*\$null\s*$", RegexOptions.Singleline);
        private static readonly Regex Token = new Regex(@"""[^""]*""|'[^']*'|\S+");

        private readonly List<string> scripts = new List<string>();

        private PowerShell()
        {
            Runspace = new Runspace();
            Streams = new PSDataStreams();
        }

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public Runspace Runspace { get; private set; }

        public PSDataStreams Streams { get; private set; }

        public PowerShell AddScript(string script)
        {
            scripts.Add(script);
            return this;
        }

        /// <summary>Runs the scripts in order; a failing command writes an error record and the run goes on.</summary>
        public Collection<PSObject> Invoke()
        {
            var output = new Collection<PSObject>();
            // Each added script runs here as its own statement, whereas in the real class scripts
            // added without AddStatement form one pipeline, each one's output feeding the next.
            foreach (string script in scripts)
                RunStatement(script, output);
            return output;
        }

        /// <summary>
        /// Dispose does nothing in this stub, while the real PowerShell.Dispose also disposes the
        /// runspace that Create opened for it.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// This stub understands only an if/else whose condition is a command compared with $null,
        /// or plain commands split on newlines and semicolons, while the real engine parses the
        /// full PowerShell language, including pipelines, variables and nested blocks.
        /// </summary>
        private void RunStatement(string statement, Collection<PSObject> output)
        {
            Match m = IfStatement.Match(statement);
            if (m.Success)
            {
                Match c = Comparison.Match(m.Groups["cond"].Value);
                bool condition;
                if (c.Success)
                {
                    bool isNull = RunCommand(c.Groups["cmd"].Value) == null;
                    condition = c.Groups["op"].Value == "eq" ? isNull : !isNull;
                }
                else
                    condition = RunCommand(m.Groups["cond"].Value) != null;
                RunStatement(condition ? m.Groups["then"].Value : m.Groups["else"].Value, output);
                return;
            }
            foreach (string line in statement.Split(new[] { '\n', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (line.Trim().Length == 0)
                    continue;
                object result = RunCommand(line);
                if (result != null)
                    output.Add(new PSObject(result));
            }
        }

        private object RunCommand(string commandLine)
        {
            string[] tokens = Token.Matches(commandLine).Cast<Match>().Select(t => t.Value.Trim('"', '\'')).ToArray();
            string name = tokens[0];
            var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var positional = new List<string>();
            for (int i = 1; i < tokens.Length; i++)
            {
                if (tokens[i].StartsWith("-"))
                {
                    int colon = tokens[i].IndexOf(':');
                    if (colon > 0)
                        parameters[tokens[i].Substring(1, colon - 1)] = tokens[i].Substring(colon + 1);
                    else if (i + 1 < tokens.Length && !tokens[i + 1].StartsWith("-"))
                        parameters[tokens[i].Substring(1)] = tokens[++i];
                    else
                        parameters[tokens[i].Substring(1)] = "$true";
                }
                else
                    positional.Add(tokens[i]);
            }
            bool silent;
            string errorAction;
            silent = parameters.TryGetValue("ErrorAction", out errorAction) && errorAction.Equals("SilentlyContinue", StringComparison.OrdinalIgnoreCase);
            try
            {
                return Execute(name, parameters, positional);
            }
            catch (Exception e)
            {
                if (!silent)
                    Streams.Error.Add(new ErrorRecord(e, name));
                return null;
            }
        }

        private object Execute(string name, Dictionary<string, string> parameters, List<string> positional)
        {
            string snapIn = positional.FirstOrDefault() ?? Value(parameters, "Name");
            switch (name.ToLowerInvariant())
            {
                case "get-pssnapin":
                    if (!Runspace.SnapIns.Contains(snapIn))
                        throw new InvalidOperationException(string.Format("No Windows PowerShell snap-ins matching the pattern '{0}' were found.", snapIn));
                    return snapIn;
                case "add-pssnapin":
                    // This stub can add only the SharePoint snap-in, unlike the real Add-PSSnapin,
                    // which loads any snap-in registered on the machine.
                    if (!string.Equals(snapIn, SharePointSnapIn, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException(string.Format("The Windows PowerShell snap-in '{0}' is not installed on this computer.", snapIn));
                    if (Runspace.SnapIns.Contains(snapIn))
                        throw new InvalidOperationException(string.Format("Cannot add Windows PowerShell snap-in {0} because it is already added.", snapIn));
                    Runspace.SnapIns.Add(SharePointSnapIn);
                    return null;
                case "update-spappcatalogconfiguration":
                    if (!Runspace.SnapIns.Contains(SharePointSnapIn))
                        break;
                    UpdateAppCatalogConfiguration(Value(parameters, "Site"), Value(parameters, "SkipWebTemplateChecking") == "$true");
                    return null;
            }
            throw new InvalidOperationException(string.Format("The term '{0}' is not recognized as the name of a cmdlet, function, script file, or operable program.", name));
        }

        /// <summary>Records the site as its web application's app catalog, in the App Management feature's properties.</summary>
        private static void UpdateAppCatalogConfiguration(string siteUrl, bool skipWebTemplateChecking)
        {
            if (siteUrl == null)
                throw new ArgumentException("The parameter -Site is required.");
            using (var site = new SPSite(siteUrl))
            {
                if (!skipWebTemplateChecking && !site.RootWeb.WebTemplate.StartsWith("APPCATALOG", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(string.Format("The site {0} was not created from the app catalog template.", siteUrl));
                SPFeature feature = site.WebApplication.Features.Add(AppManagementFeatureId);
                feature.Properties.Add(new SPFeatureProperty("__AppCatSiteId", site.ID.ToString()));
            }
        }

        private static string Value(Dictionary<string, string> parameters, string name)
        {
            string value;
            return parameters.TryGetValue(name, out value) ? value : null;
        }
    }

    public sealed class PSDataStreams
    {
        internal PSDataStreams()
        {
            Error = new PSDataCollection<ErrorRecord>();
        }

        public PSDataCollection<ErrorRecord> Error { get; private set; }
    }

    public class PSDataCollection<T> : Collection<T>
    {
    }

    public class ErrorRecord
    {
        public ErrorRecord(Exception exception, string errorId)
        {
            Exception = exception;
            ErrorId = errorId;
        }

        public Exception Exception { get; private set; }

        public string ErrorId { get; private set; }

        public override string ToString()
        {
            return Exception.Message;
        }
    }

    public class PSObject
    {
        public PSObject(object obj)
        {
            BaseObject = obj;
        }

        public object BaseObject { get; private set; }

        public override string ToString()
        {
            return BaseObject.ToString();
        }
    }
}

namespace System.Management.Automation.Runspaces
{
    /// <summary>The session a PowerShell runs in; it keeps the snap-ins added to it.</summary>
    public class Runspace
    {
        internal HashSet<string> SnapIns { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }
}
