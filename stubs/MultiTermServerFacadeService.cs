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
            public XElement Filter;
        }

        /// <summary>A term of an index, with its term id: its place among all terms of the termbase.</summary>
        private class IndexTerm
        {
            public XElement Group;
            public int TermId;
            public XElement Entry { get { return Group.Parent.Parent; } }
            public string Term { get { return (string)Group.Element("term"); } }
        }

        private delegate IEnumerable<HitTerm> Browse(List<IndexTerm> terms, Func<IndexTerm, bool> eligible, TermbaseSearchParams termbaseParams, MultiTermSearchParams searchParams, SearchInfo info);

        /// <summary>Terms scoring under this are no hits of Multisearch.</summary>
        private const int FuzzyFloor = 50;

        private class Job
        {
            public string Status;
            public string OutputFile;
            public readonly CancellationTokenSource Cancellation = new CancellationTokenSource();
        }

        /// <summary>The job type number of an export, the one job type of this stand-in.</summary>
        private const int ExportJobType = 1;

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
            bool connected;
            lock (Sessions)
            {
                connected = session != null && session.Termbases.Contains(parts[0]);
            }

            XElement termbase = connected ? Termbase("database", parts[0]) : null;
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

        /// <summary>Makes a filter, a catalogue object that accepts the entries holding a value in a field, active for the cookie's session.</summary>
        public void TermbaseActivateFilter(string termbaseCookie, int filterId)
        {
            Session session;
            XElement filter = CatalogueObject(Open(termbaseCookie, out session), filterId);
            if (filter.Name != "Filter")
            {
                throw new ArgumentException("The catalogue object " + filterId + " is no filter.");
            }

            session.Filter = filter;
        }

        public void TermbaseDeactivateFilter(string termbaseCookie, int filterId)
        {
            Session session;
            Open(termbaseCookie, out session);
            session.Filter = null;
        }

        private static bool Accepts(XElement filter, XElement entry)
        {
            return filter == null || entry.Descendants("descrip").Any(descrip =>
                (string)descrip.Attribute("type") == (string)filter.Element("Field") && descrip.Value == (string)filter.Element("Value"));
        }

        /// <summary>Scores a term against the search expression: 100 when equal ignoring case, else from their edit distance.</summary>
        private static int Score(string searchExpr, string term)
        {
            string a = searchExpr.ToLowerInvariant(), b = term.ToLowerInvariant();
            if (a == b)
            {
                return 100;
            }

            int[] distances = Enumerable.Range(0, b.Length + 1).ToArray();
            for (int i = 1; i <= a.Length; i++)
            {
                int diagonal = distances[0];
                distances[0] = i;
                for (int j = 1; j <= b.Length; j++)
                {
                    int above = distances[j];
                    distances[j] = Math.Min(Math.Min(above, distances[j - 1]) + 1, diagonal + (a[i - 1] == b[j - 1] ? 0 : 1));
                    diagonal = above;
                }
            }

            int length = Math.Max(a.Length, b.Length);
            return Math.Min(99, 100 * (length - distances[b.Length]) / length);
        }

        private static HitTerm Hit(IndexTerm term, string searchExpr)
        {
            return new HitTerm { EntryId = (int)term.Entry.Element("concept"), TermId = term.TermId, Term = term.Term, Score = Score(searchExpr, term.Term) };
        }

        private static SearchPosStruct Position(int position)
        {
            return new SearchPosStruct { Position = position };
        }

        /// <summary>Runs a browse for each search param and each termbase param over the source index's terms in alphabetical order,
        /// with the eligible terms: from entries that the session's filter accepts and, with TargetRequired, that hold a target term.</summary>
        private static HitTerm[] Search(TermbaseSearchParams[] termbasesParams, MultiTermSearchParams[] searchParams, out SearchInfo[] searchInfo, Browse browse)
        {
            List<HitTerm> hits = new List<HitTerm>();
            List<SearchInfo> infos = new List<SearchInfo>();
            foreach (MultiTermSearchParams search in searchParams)
            {
                foreach (TermbaseSearchParams termbaseParams in termbasesParams)
                {
                    Session session;
                    XElement termbase = Open(termbaseParams.TermbaseCookie, out session);
                    XElement filter = session.Filter;
                    List<IndexTerm> terms = Entries(termbase).Descendants("termGrp")
                        .Select((group, position) => new IndexTerm { Group = group, TermId = position + 1 })
                        .Where(term => (string)term.Group.Parent.Element("language").Attribute("type") == termbaseParams.SourceIndex)
                        .OrderBy(term => term.Term, StringComparer.InvariantCultureIgnoreCase).ThenBy(term => term.TermId).ToList();
                    Func<IndexTerm, bool> eligible = term => Accepts(filter, term.Entry) && (!search.TargetRequired || TermGroups(term.Entry, termbaseParams.TargetIndex).Any());
                    SearchInfo info = new SearchInfo { TermbaseName = (string)termbase.Attribute("name") };
                    hits.AddRange(browse(terms, eligible, termbaseParams, search, info));
                    infos.Add(info);
                }
            }

            searchInfo = infos.ToArray();
            return hits.ToArray();
        }

        /// <summary>The best MaxHits terms at or above the fuzzy floor, best first; the positions to browse from lie before the first and after the last.</summary>
        public HitTerm[] Multisearch(TermbaseSearchParams[] termbasesParams, MultiTermSearchParams[] searchParams, out SearchInfo[] searchInfo)
        {
            return Search(termbasesParams, searchParams, out searchInfo, (terms, eligible, termbaseParams, search, info) =>
            {
                string searchExpr = search.SearchExpr ?? "";
                var found = Enumerable.Range(0, terms.Count).Where(i => eligible(terms[i])).Select(i => new { Position = i, Hit = Hit(terms[i], searchExpr) })
                    .Where(hit => hit.Hit.Score >= FuzzyFloor).OrderByDescending(hit => hit.Hit.Score).ThenBy(hit => hit.Position).Take(search.MaxHits).ToList();
                int insertion = terms.Count(term => StringComparer.InvariantCultureIgnoreCase.Compare(term.Term, searchExpr) < 0);
                info.StartingPosPrev = Position(found.Count == 0 ? insertion : found.Min(hit => hit.Position));
                info.StartingPosNext = Position(found.Count == 0 ? insertion : found.Max(hit => hit.Position) + 1);
                return found.Select(hit => hit.Hit);
            });
        }

        /// <summary>The MaxHits eligible terms from StartingPosNext on, scored with no floor.</summary>
        public HitTerm[] MultisearchNext(TermbaseSearchParams[] termbasesParams, MultiTermSearchParams[] searchParams, out SearchInfo[] searchInfo)
        {
            return Search(termbasesParams, searchParams, out searchInfo, (terms, eligible, termbaseParams, search, info) =>
            {
                int start = Math.Max(0, Math.Min(termbaseParams.StartingPosNext.Position, terms.Count));
                List<int> page = Enumerable.Range(start, terms.Count - start).Where(i => eligible(terms[i])).Take(search.MaxHits).ToList();
                info.StartingPosPrev = Position(start);
                info.StartingPosNext = Position(page.Count == search.MaxHits && page.Count > 0 ? page.Last() + 1 : terms.Count);
                return page.Select(i => Hit(terms[i], search.SearchExpr ?? ""));
            });
        }

        /// <summary>The MaxHits eligible terms before StartingPosPrev, in alphabetical order, scored with no floor.</summary>
        public HitTerm[] MultisearchPrev(TermbaseSearchParams[] termbasesParams, MultiTermSearchParams[] searchParams, out SearchInfo[] searchInfo)
        {
            return Search(termbasesParams, searchParams, out searchInfo, (terms, eligible, termbaseParams, search, info) =>
            {
                int end = Math.Max(0, Math.Min(termbaseParams.StartingPosPrev.Position, terms.Count));
                List<int> page = Enumerable.Range(0, end).Reverse().Where(i => eligible(terms[i])).Take(search.MaxHits).Reverse().ToList();
                info.StartingPosPrev = Position(page.Count == search.MaxHits && page.Count > 0 ? page.First() : 0);
                info.StartingPosNext = Position(end);
                return page.Select(i => Hit(terms[i], search.SearchExpr ?? ""));
            });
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
