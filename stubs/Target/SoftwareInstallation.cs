// Stand-in for the target's software installation service (/siws/ on the System web server), over the
// data folder's software/: installed.xml (the installed packages and software set, CORRUPT="YES" when
// the installation is corrupt), imageservers.xml (the image servers, DEFAULT the target's own) and
// repositories/NAME.xml (what a repository offers: SOFTPKG packages with their DEPENDENCY children,
// SOFTWARESET sets with STACKITEM items and ADDONGROUP groups). A package with FAILCODE makes the
// update that installs it fail with that result.
//   GET  installed, imageservers, available?repository=NAME, progress/
//   POST caninstalluninstall?repository=NAME (CANINSTALLUNINSTALL or CANINSTALLSOFTWARESET),
//        softwaresetaddons?repository=NAME (SOFTWARESET), update?repository=NAME (WSACTIONCOMMAND),
//        format (FORMAT NAME OPTIONS), cancelaction?Param1=ID
// An update or format runs over a few seconds; progress/ reports it as it goes. Every call takes the
// ManageSoftware permission.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;

namespace Target
{
    public partial class TargetServer
    {
        private static readonly TimeSpan StepTime = TimeSpan.FromMilliseconds(400);
        private XElement _currentUpdate;
        private XElement _lastUpdate;

        private string SoftwareFile(string name)
        {
            return Path.Combine(DataFolder, "software", name);
        }

        private XElement Repository(string name)
        {
            string file = SoftwareFile(Path.Combine("repositories", Path.GetFileName(name ?? "") + ".xml"));
            return name != null && name.Length > 0 && File.Exists(file) ? XElement.Load(file) : null;
        }

        private static string NameOf(XElement element)
        {
            return (string)element.Attribute("NAME");
        }

        private static XElement Result(string tag, InstallUninstall code, params object[] content)
        {
            return new XElement(tag, new XAttribute("ERRORCODE", (int)code), content);
        }

        private enum InstallUninstall
        {
            Success = 0,
            NotInstallable = -4,
            SoftwareSetItemMissing = -14,
        }

        private bool ServeSoftware(HttpListenerContext context, string path)
        {
            if (!path.StartsWith("/siws/"))
            {
                return false;
            }
            HttpListenerRequest request = context.Request;
            if (!PermissionsOf(SessionUser(request)).Contains("ManageSoftware"))
            {
                Answer(context, 403, "Forbidden");
                return true;
            }
            string call = path.Substring("/siws/".Length).TrimEnd('/');
            XElement installed = XElement.Load(SoftwareFile("installed.xml"));
            XElement body = request.HttpMethod == "POST" && request.ContentLength64 > 0 ? XElement.Parse(ReadBody(request)) : null;
            XElement repository = Repository(request.QueryString["repository"]);
            XElement answer;
            switch (call)
            {
                case "installed":
                    answer = installed;
                    break;
                case "imageservers":
                    answer = XElement.Load(SoftwareFile("imageservers.xml"));
                    break;
                case "available":
                    answer = repository == null ? null : new XElement("AVAILABLE", repository.Elements());
                    break;
                case "progress":
                    answer = new XElement("PROGRESS", new XAttribute("TimeOffset", 0), _currentUpdate, _lastUpdate);
                    break;
                case "caninstalluninstall":
                    answer = repository == null ? null : CanInstallUninstall(body, installed, repository);
                    break;
                case "softwaresetaddons":
                    answer = repository == null ? null : SoftwareSetAddons(body, repository);
                    break;
                case "update":
                case "format":
                    if (_currentUpdate != null)
                    {
                        Answer(context, 409, "An update is under way");
                        return true;
                    }
                    StartUpdate(body, call == "format", installed);
                    answer = new XElement("RESULT", new XAttribute("Result", 0));
                    break;
                case "cancelaction":
                    answer = new XElement("RESULT", new XAttribute("Result", _lastUpdate != null && (string)_lastUpdate.Attribute("Id") == request.QueryString["Param1"] ? 0 : 1));
                    break;
                default:
                    answer = null;
                    break;
            }
            if (answer == null)
            {
                Answer(context, 404, "Not found");
            }
            else
            {
                Answer(context, 200, answer.ToString(), "text/xml");
            }
            return true;
        }

        /// <summary>The packages a package needs, itself first, from the repository; the names that it lacks go to missing.</summary>
        private static List<XElement> WithDependencies(IEnumerable<XElement> packages, XElement repository, XElement installed, List<XElement> broken)
        {
            List<XElement> result = new List<XElement>();
            Queue<XElement> pending = new Queue<XElement>(packages);
            while (pending.Count > 0)
            {
                XElement package = pending.Dequeue();
                if (result.Any(p => NameOf(p) == NameOf(package)))
                {
                    continue;
                }
                result.Add(package);
                foreach (XElement dependency in package.Elements("DEPENDENCY"))
                {
                    XElement found = repository.Elements("SOFTPKG").LastOrDefault(p => NameOf(p) == NameOf(dependency));
                    if (installed.Elements("SOFTPKG").Any(p => NameOf(p) == NameOf(dependency)))
                    {
                        continue;
                    }
                    if (found == null)
                    {
                        broken.Add(new XElement("DEPENDENCY",
                            new XElement("DEPENDER", new XAttribute("NAME", NameOf(package)), new XAttribute("TITLE", (string)package.Element("TITLE") ?? NameOf(package)), new XAttribute("VERSION", (string)package.Attribute("VERSION") ?? "")),
                            new XElement("DEPENDEE", new XAttribute("NAME", NameOf(dependency)))));
                    }
                    else
                    {
                        pending.Enqueue(found);
                    }
                }
            }
            return result;
        }

        private XElement CanInstallUninstall(XElement body, XElement installed, XElement repository)
        {
            List<XElement> broken = new List<XElement>();
            List<XElement> install;
            List<XElement> uninstall;
            InstallUninstall failure = InstallUninstall.NotInstallable;
            XElement set = body.Element("SOFTWARESET");
            if (set != null)
            {
                // A software set: its required items and the add-ons chosen.
                XElement definition = repository.Elements("SOFTWARESET").First(s => NameOf(s) == NameOf(set));
                IEnumerable<string> names = definition.Elements("STACKITEM").Where(item => (string)item.Attribute("TYPE") == "REQUIRED").Select(NameOf)
                    .Concat(set.Descendants("STACKITEM").Select(NameOf)).Distinct().ToList();
                List<XElement> packages = new List<XElement>();
                foreach (string name in names)
                {
                    XElement package = repository.Elements("SOFTPKG").LastOrDefault(p => NameOf(p) == name);
                    if (package == null)
                    {
                        failure = InstallUninstall.SoftwareSetItemMissing;
                        broken.Add(new XElement("DEPENDENCY", new XElement("DEPENDER", new XAttribute("NAME", NameOf(set)), new XAttribute("TITLE", (string)definition.Element("TITLE"))),
                            new XElement("DEPENDEE", new XAttribute("NAME", name))));
                    }
                    else
                    {
                        packages.Add(package);
                    }
                }
                install = WithDependencies(packages, repository, new XElement("INSTALLED"), broken);
                uninstall = ReplacedBySet(installed, install);
            }
            else
            {
                List<XElement> requested = body.Element("WSINSTALL").Elements("SOFTPKG").ToList();
                install = WithDependencies(requested, repository, installed, broken);
                uninstall = body.Element("WSUNINSTALL").Elements("SOFTPKG").ToList();
                // Another version of a package, and another startup application, is replaced.
                uninstall.AddRange(installed.Elements("SOFTPKG").Where(p => requested.Any(r => NameOf(r) == NameOf(p)
                    || ((string)r.Attribute("TYPE") == "STARTUP" && (string)p.Attribute("TYPE") == "STARTUP"))));
            }
            if (broken.Count > 0)
            {
                return Result(body.Name.LocalName, failure, new XElement("BROKENDEPENDENCIES", broken));
            }
            return Result(body.Name.LocalName, InstallUninstall.Success, new XElement("WSINSTALL", install), new XElement("WSUNINSTALL", uninstall));
        }

        /// <summary>The installed packages, but for the startup application, that a software set of these packages replaces.</summary>
        private static List<XElement> ReplacedBySet(XElement installed, List<XElement> install)
        {
            return installed.Elements("SOFTPKG").Where(p => (string)p.Attribute("TYPE") != "STARTUP" && !install.Any(i => NameOf(i) == NameOf(p))).ToList();
        }

        private static XElement SoftwareSetAddons(XElement set, XElement repository)
        {
            List<XElement> addons = set.Elements("STACKITEM").Where(item => (string)item.Attribute("TYPE") == "ADDON").ToList();
            List<XElement> available = new List<XElement>();
            List<XElement> missing = new List<XElement>();
            List<XElement> dependencies = new List<XElement>();
            List<XElement> broken = new List<XElement>();
            foreach (XElement addon in addons)
            {
                XElement package = repository.Elements("SOFTPKG").LastOrDefault(p => NameOf(p) == NameOf(addon));
                if (package == null)
                {
                    missing.Add(addon);
                    continue;
                }
                List<XElement> lacking = new List<XElement>();
                WithDependencies(new[] { package }, repository, new XElement("INSTALLED"), lacking);
                if (lacking.Count > 0)
                {
                    broken.AddRange(lacking);
                    continue;
                }
                available.Add(package);
                foreach (XElement dependency in package.Elements("DEPENDENCY").Where(d => addons.Any(a => NameOf(a) == NameOf(d))))
                {
                    dependencies.Add(new XElement("DEPENDENCY", new XElement("DEPENDER", new XAttribute("NAME", NameOf(package))), new XElement("DEPENDEE", new XAttribute("NAME", NameOf(dependency)))));
                }
            }
            return Result("ADDONS", InstallUninstall.Success, new XElement("ADDONSAVAILABLE", available), new XElement("ADDONSMISSING", missing),
                new XElement("ADDONDEPENDENCIES", dependencies), new XElement("BROKENDEPENDENCIES", broken));
        }

        /// <summary>Runs an update or a format step by step, reporting each step as the current update,
        /// the first one from the start.</summary>
        private void StartUpdate(XElement command, bool format, XElement installed)
        {
            string id = NameOf(command);
            string start = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " +0000";
            List<XElement> install = command.Descendants("WSINSTALL").Elements("SOFTPKG").Concat(command.Elements("WSSOFTWARESET").Elements("SOFTPKG")).ToList();
            List<XElement> uninstall = command.Descendants("WSUNINSTALL").Elements("SOFTPKG").ToList();
            if (command.Element("WSSOFTWARESET") != null)
            {
                // What the set replaces, as the can-install answer named it.
                uninstall.AddRange(ReplacedBySet(installed, install));
            }
            List<XElement> components = install.Concat(uninstall).ToList();
            Action<int> step = i =>
            {
                if (!format)
                {
                    XElement component = components.Count == 0 ? new XElement("SOFTPKG") : components[i];
                    _currentUpdate.ReplaceNodes(new XElement("SoftwareUpdate", new XAttribute("TotalComponents", components.Count),
                        new XElement("Component", new XAttribute("Order", i + 1), new XAttribute("Title", (string)component.Element("TITLE") ?? ""),
                            new XElement("Status", new XAttribute("Id", i < install.Count ? "SIWS_INST_PROCESS_COMPONENT" : "SIWS_UINST_PROCESS_COMPONENT"), new XElement("Arg", NameOf(component))))));
                }
            };
            _currentUpdate = new XElement("CurrentUpdate", new XAttribute("ActionType", format ? "format" : "softwareupdate"), new XAttribute("Id", id), new XAttribute("StartTime", start));
            step(0);
            new Thread(() =>
            {
                for (int i = 0; i < Math.Max(1, components.Count); i++)
                {
                    lock (_lock)
                    {
                        step(i);
                    }
                    Thread.Sleep(StepTime);
                }
                lock (_lock)
                {
                    int result = install.Select(p => (int?)p.Attribute("FAILCODE")).FirstOrDefault(code => code != null) ?? 0;
                    if (result == 0)
                    {
                        Apply(command, format, install, uninstall);
                    }
                    XElement last = new XElement("LastUpdate", _currentUpdate.Attributes(), new XAttribute("StopTime", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " +0000"),
                        new XAttribute("Result", result.ToString(CultureInfo.InvariantCulture)));
                    if (components.Count > 0 && !format)
                    {
                        last.Add(new XElement("Component", new XAttribute("Title", (string)components.Last().Element("TITLE") ?? "")));
                    }
                    _lastUpdate = last;
                    _currentUpdate = null;
                }
            }) { IsBackground = true }.Start();
        }

        private void Apply(XElement command, bool format, List<XElement> install, List<XElement> uninstall)
        {
            XElement installed = XElement.Load(SoftwareFile("installed.xml"));
            if (format)
            {
                installed = new XElement("INSTALLED", new XAttribute("CORRUPT", "NO"), new XAttribute("FORMATOPTIONS", (string)command.Attribute("OPTIONS")));
            }
            else
            {
                installed.Elements("SOFTPKG").Where(p => uninstall.Concat(install).Any(u => NameOf(u) == NameOf(p))).Remove();
                installed.Add(install.Select(p => new XElement("SOFTPKG", p.Attributes().Where(a => a.Name != "FAILCODE"), p.Elements("TITLE"), p.Elements("ABSTRACT"))));
                XElement set = command.Elements("WSSOFTWARESET").Elements("SOFTWARESET").FirstOrDefault();
                if (set != null)
                {
                    installed.Elements("SOFTWARESET").Remove();
                    installed.AddFirst(new XElement("SOFTWARESET", set.Attributes(), set.Elements("TITLE")));
                }
                else if (uninstall.Count > 0 && install.Count == 0 && !installed.Elements("SOFTPKG").Any())
                {
                    installed.Elements("SOFTWARESET").Remove();
                }
                installed.SetAttributeValue("CORRUPT", "NO");
            }
            installed.Save(SoftwareFile("installed.xml"));
        }
    }
}
