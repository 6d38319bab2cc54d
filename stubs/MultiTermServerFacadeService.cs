// Stand-in for the MultiTerm Server, which cannot be had here: a small working replacement that serves the termbase
// files of the folder Termbases beside the assemblies (one XML file a termbase, read anew on every call, so that a
// termbase is added by adding a file). The service makes a new facade for every call, so sessions are shared state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Garletor.MultiTerm.Core.Common.Search;
using Garletor.MultiTerm.Core.Contracts;

namespace Garletor.MultiTerm.Server.Facade
{
    public class MultiTermServerFacadeService : ITerminologyConnectionProvider
    {
        private class Session
        {
            public string UserName;
            public readonly HashSet<string> Termbases = new HashSet<string>();
        }

        private class Job
        {
            public string Status;
            public string OutputFile;
            public readonly CancellationTokenSource Cancellation = new CancellationTokenSource();
        }

        /// <summary>The job type number of an export, the one job type of this stand-in.</summary>
        public const int ExportJobType = 1;

        private static readonly Dictionary<string, Session> Sessions = new Dictionary<string, Session>();
        private static readonly Dictionary<string, Job> Jobs = new Dictionary<string, Job>();

        private static IEnumerable<XElement> Termbases()
        {
            return Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Termbases"), "*.xml").Select(file => XDocument.Load(file).Root);
        }

        private static XElement Termbase(string attribute, string value)
        {
            return Termbases().FirstOrDefault(termbase => (string)termbase.Attribute(attribute) == value);
        }

        private static Session FindSession(string sessionId)
        {
            lock (Sessions)
            {
                Session session;
                return Sessions.TryGetValue(sessionId ?? "", out session) ? session : null;
            }
        }

        /// <summary>Opens the termbase that a cookie "physicalName|*|sessionId|+|status" names, connected in a live session.</summary>
        private static XElement Open(string termbaseCookie, out Session session)
        {
            string[] parts = (termbaseCookie ?? "").Split(new[] { "|*|", "|+|" }, StringSplitOptions.None);
            session = parts.Length == 3 ? FindSession(parts[1]) : null;
            XElement termbase = session != null && session.Termbases.Contains(parts[0]) ? Termbase("database", parts[0]) : null;
            if (termbase == null)
            {
                throw new InvalidOperationException("The termbase cookie '" + termbaseCookie + "' names no termbase connected in a live session.");
            }

            return termbase;
        }

        private static XElement Open(string termbaseCookie)
        {
            Session session;
            return Open(termbaseCookie, out session);
        }

        private static IEnumerable<XElement> Entries(XElement termbase)
        {
            return termbase.Element("mtf").Elements("conceptGrp");
        }

        private static IEnumerable<XElement> TermGroups(XElement entry, string index)
        {
            return entry.Elements("languageGrp").Where(language => (string)language.Element("language").Attribute("type") == index).Elements("termGrp");
        }

        public bool ServerLogIn(string serverName, string userName, bool isWindowsUser, string password, string clientMachine, string clientApplication, bool forceLogin, out string sessionId, out int userId)
        {
            sessionId = null;
            userId = 0;
            if (string.IsNullOrEmpty(userName))
            {
                return false;
            }

            sessionId = Guid.NewGuid().ToString();
            lock (Sessions)
            {
                Sessions.Add(sessionId, new Session { UserName = userName });
            }

            return true;
        }

        public bool ServerLogOut(string sessionId)
        {
            lock (Sessions)
            {
                return Sessions.Remove(sessionId ?? "");
            }
        }

        public string ServerGetTermbases(string sessionId)
        {
            return new XElement("termbases", Termbases().Select(termbase => new XElement("termbase",
                new XElement("name", (string)termbase.Attribute("name")),
                new XElement("description", (string)termbase.Attribute("description"))))).ToString();
        }

        public bool ServerTermbaseExists(string sessionId, string termbaseName)
        {
            return Termbase("name", termbaseName) != null;
        }

        public bool ServerConnect(string sessionId, string termbaseName, out int termbaseUserId, out string physicalDatabaseName)
        {
            termbaseUserId = 0;
            physicalDatabaseName = null;
            Session session = FindSession(sessionId);
            XElement termbase = Termbase("name", termbaseName);
            XElement user = termbase == null || session == null ? null
                : termbase.Elements("user").FirstOrDefault(candidate => (string)candidate.Attribute("name") == session.UserName);
            if (user == null)
            {
                return false;
            }

            termbaseUserId = (int)user.Attribute("id");
            physicalDatabaseName = (string)termbase.Attribute("database");
            lock (Sessions)
            {
                session.Termbases.Add(physicalDatabaseName);
            }

            return true;
        }

        public void ServerDisconnect(string sessionId, string physicalDatabaseName)
        {
            Session session = FindSession(sessionId);
            if (session != null)
            {
                lock (Sessions)
                {
                    session.Termbases.Remove(physicalDatabaseName);
                }
            }
        }

        public int TermbaseGetEntryCount(string termbaseCookie)
        {
            return Entries(Open(termbaseCookie)).Count();
        }

        public void TermbaseLanguagesRead(string termbaseCookie, out string languages)
        {
            languages = new XElement("languages", Open(termbaseCookie).Elements("index")).ToString();
        }

        public string TermbaseStatistics(string termbaseCookie)
        {
            XElement termbase = Open(termbaseCookie);
            return new XElement("statistics",
                new XElement("entries", Entries(termbase).Count()),
                termbase.Elements("index").Select(index => new XElement("index", index.Attribute("name"),
                    new XAttribute("terms", Entries(termbase).SelectMany(entry => TermGroups(entry, (string)index.Attribute("name"))).Count())))).ToString();
        }

        public string TermbaseGetConceptX(string termbaseCookie, int conceptId, int termbaseUserId, bool fromExport, bool readOnly, int activeCatalogueObjectId, bool fullForm)
        {
            return Find(Entries(Open(termbaseCookie)), entry => (int)entry.Element("concept"), conceptId, "entry").ToString(SaveOptions.DisableFormatting);
        }

        public void TermbaseGetBLOB(string termbaseCookie, int blobId, out string ptag, out string base64)
        {
            XElement blob = Find(Open(termbaseCookie).Elements("blob"), candidate => (int)candidate.Attribute("id"), blobId, "multimedia object");
            ptag = (string)blob.Attribute("ptag");
            base64 = blob.Value;
        }

        public string GetCatalogXMLRepresentationForType(string termbaseCookie, int termbaseUserId, int objectType, bool needDescription)
        {
            return new XElement("objects", Open(termbaseCookie).Elements("object").Where(item => (int)item.Attribute("type") == objectType)
                .Select(item => new XElement("object", item.Attribute("id"), item.Attribute("name"), needDescription ? item.Attribute("description") : null))).ToString();
        }

        public string GetObjectXMLRepresentation(string termbaseCookie, int termbaseUserId, int objectId)
        {
            return CatalogueObject(Open(termbaseCookie), objectId).ToString();
        }

        private static XElement CatalogueObject(XElement termbase, int objectId)
        {
            return Find(termbase.Elements("object"), item => (int)item.Attribute("id"), objectId, "catalogue object").Elements().First();
        }

        private static XElement Find(IEnumerable<XElement> elements, Func<XElement, int> id, int wanted, string what)
        {
            XElement found = elements.FirstOrDefault(element => id(element) == wanted);
            if (found == null)
            {
                throw new ArgumentException("The termbase holds no " + what + " with id " + wanted + ".");
            }

            return found;
        }

        public void TermbaseActivateFilter(string termbaseCookie, int filterId)
        {
            throw new NotImplementedException();
        }

        public void TermbaseDeactivateFilter(string termbaseCookie, int filterId)
        {
            throw new NotImplementedException();
        }

        public HitTerm[] Multisearch(TermbaseSearchParams[] termbasesParams, MultiTermSearchParams[] searchParams, out SearchInfo[] searchInfo)
        {
            throw new NotImplementedException();
        }

        public HitTerm[] MultisearchNext(TermbaseSearchParams[] termbasesParams, MultiTermSearchParams[] searchParams, out SearchInfo[] searchInfo)
        {
            throw new NotImplementedException();
        }

        public HitTerm[] MultisearchPrev(TermbaseSearchParams[] termbasesParams, MultiTermSearchParams[] searchParams, out SearchInfo[] searchInfo)
        {
            throw new NotImplementedException();
        }

        /// <summary>Starts an export of the termbase's entries as MultiTerm XML, the one job type of this stand-in.</summary>
        public string JobCreate(string termbaseCookie, int jobType, int catalogueId, int termbaseUserId, string initData)
        {
            XElement termbase = Open(termbaseCookie);
            if (jobType != ExportJobType)
            {
                throw new NotSupportedException("Job type " + jobType + " is not supported; export is job type " + ExportJobType + ".");
            }

            Job job = new Job { Status = "Running" };
            string jobId = Guid.NewGuid().ToString();
            job.OutputFile = Path.Combine(JobsGetFolderLocation(), jobId + ".xml");
            lock (Jobs)
            {
                Jobs.Add(jobId, job);
            }

            CancellationToken token = job.Cancellation.Token;
            Task.Run(() =>
            {
                XElement export = new XElement("mtf", Entries(termbase).TakeWhile(entry => !token.IsCancellationRequested));
                if (!token.IsCancellationRequested)
                {
                    export.Save(job.OutputFile);
                }

                lock (Jobs)
                {
                    job.Status = job.Status == "Running" ? "Completed" : job.Status;
                }
            }, token);
            return jobId;
        }

        private static Job FindJob(string jobId)
        {
            lock (Jobs)
            {
                Job job;
                if (!Jobs.TryGetValue(jobId ?? "", out job))
                {
                    throw new ArgumentException("There is no job with id '" + jobId + "'.");
                }

                return job;
            }
        }

        public string JobGetStatus(string sessionId, string jobId)
        {
            return FindJob(jobId).Status;
        }

        public void JobAbort(string sessionId, string jobId)
        {
            Job job = FindJob(jobId);
            job.Cancellation.Cancel();
            lock (Jobs)
            {
                job.Status = "Aborted";
            }
        }

        public string JobsGetFolderLocation()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "MultiTermJobs")).FullName;
        }

        public string JobGetOutputFilePathforExport(string jobId)
        {
            return FindJob(jobId).OutputFile;
        }
    }
}
