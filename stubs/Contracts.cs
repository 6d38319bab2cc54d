// Stand-in for the MultiTerm Server's contract and search types (Garletor.MultiTerm.Core), which cannot be had here:
// only the members that the MultiTerm Integration Service calls, in the form it calls them.
using System.Runtime.Serialization;
using Garletor.MultiTerm.Core.Common.Search;

namespace Garletor.MultiTerm.Core.Common.Search
{
    /// <summary>A position in the alphabetical order of an index's terms.</summary>
    [DataContract]
    public struct SearchPosStruct
    {
        [DataMember]
        public int Position { get; set; }
    }

    [DataContract]
    public class MultiTermSearchParams
    {
        [DataMember]
        public string SearchExpr { get; set; }
        [DataMember]
        public bool TargetRequired { get; set; }
        [DataMember]
        public int MaxHits { get; set; }
    }

    [DataContract]
    public class SearchInfo
    {
        [DataMember]
        public string TermbaseName { get; set; }
        [DataMember]
        public SearchPosStruct StartingPosNext { get; set; }
        [DataMember]
        public SearchPosStruct StartingPosPrev { get; set; }
    }

    [DataContract]
    public class HitTerm
    {
        [DataMember]
        public int EntryId { get; set; }
        [DataMember]
        public int TermId { get; set; }
        [DataMember]
        public string Term { get; set; }
        [DataMember]
        public int Score { get; set; }
    }

    [DataContract]
    public class TermbaseSearchParams
    {
        [DataMember]
        public string TermbaseName { get; set; }
        [DataMember]
        public string TermbaseCookie { get; set; }
        [DataMember]
        public string SourceIndex { get; set; }
        [DataMember]
        public string SourceLocale { get; set; }
        [DataMember]
        public string TargetIndex { get; set; }
        [DataMember]
        public string TargetLocale { get; set; }
        [DataMember]
        public bool IsLocalTermbase { get; set; }
        [DataMember]
        public SearchPosStruct StartingPosNext { get; set; }
        [DataMember]
        public SearchPosStruct StartingPosPrev { get; set; }
        [DataMember]
        public string TermbaseAPIName { get; set; }
    }
}

namespace Garletor.MultiTerm.Core.Contracts
{
    public interface ITerminologyConnectionProvider
    {
        bool ServerLogIn(string serverName, string userName, bool isWindowsUser, string password, string clientMachine, string clientApplication, bool forceLogin, out string sessionId, out int userId);
        bool ServerLogOut(string sessionId);
        string ServerGetTermbases(string sessionId);
        bool ServerTermbaseExists(string sessionId, string termbaseName);
        bool ServerConnect(string sessionId, string termbaseName, out int termbaseUserId, out string physicalDatabaseName);
        void ServerDisconnect(string sessionId, string physicalDatabaseName);

        int TermbaseGetEntryCount(string termbaseCookie);
        void TermbaseLanguagesRead(string termbaseCookie, out string languages);
        string TermbaseStatistics(string termbaseCookie);
        string TermbaseGetConceptX(string termbaseCookie, int conceptId, int termbaseUserId, bool fromExport, bool readOnly, int activeCatalogueObjectId, bool fullForm);
        void TermbaseGetBLOB(string termbaseCookie, int blobId, out string ptag, out string base64);
        string GetCatalogXMLRepresentationForType(string termbaseCookie, int termbaseUserId, int objectType, bool needDescription);
        string GetObjectXMLRepresentation(string termbaseCookie, int termbaseUserId, int objectId);
        void TermbaseActivateFilter(string termbaseCookie, int filterId);
        void TermbaseDeactivateFilter(string termbaseCookie, int filterId);

        HitTerm[] Multisearch(TermbaseSearchParams[] termbasesParams, MultiTermSearchParams[] searchParams, out SearchInfo[] searchInfo);
        HitTerm[] MultisearchNext(TermbaseSearchParams[] termbasesParams, MultiTermSearchParams[] searchParams, out SearchInfo[] searchInfo);
        HitTerm[] MultisearchPrev(TermbaseSearchParams[] termbasesParams, MultiTermSearchParams[] searchParams, out SearchInfo[] searchInfo);

        string JobCreate(string termbaseCookie, int jobType, int catalogueId, int termbaseUserId, string initData);
        string JobGetStatus(string sessionId, string jobId);
        void JobAbort(string sessionId, string jobId);
        string JobsGetFolderLocation();
        string JobGetOutputFilePathforExport(string jobId);
    }
}
