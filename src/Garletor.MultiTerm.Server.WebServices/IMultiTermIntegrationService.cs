/*
 * WCF service contract for remote terminology work: sessions, termbase connections, concept
 * lookups, catalogue and object XML, binary objects and jobs. LogIn takes no arguments and returns
 * a string, and every other operation takes a string sessionId as its first argument, so a client
 * logs in first and passes that value on. ConnectToTermbase returns a TermbaseConnectionInfo whose
 * PhysicalDatabaseName and TermbaseUserId are the same kinds of values that most later operations
 * take. Results come back mostly as strings or string arrays, with bool arrays for the hit checks.
 */
using System.ServiceModel;

namespace Garletor.MultiTerm.Server.WebServices
{
    /// <summary>
    /// Name and Namespace set the contract name and XML namespace in the published metadata and
    /// SOAP messages, so changing either breaks clients generated against the existing contract.
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(Name="MultiTermIntegrationService", Namespace="http://garletor.com/MultiTermIntegrationService/2011")]
    public interface IMultiTermIntegrationService
    {
        [System.ServiceModel.OperationContractAttribute()]
        string LogIn();

        [System.ServiceModel.OperationContractAttribute()]
        bool LogOut(string sessionId);

        [System.ServiceModel.OperationContractAttribute()]
        Garletor.MultiTerm.Server.WebServices.TermbaseConnectionInfo ConnectToTermbase(string sessionId, string termbaseName);

        [System.ServiceModel.OperationContractAttribute()]
        void DisconnectFromTermbase(string sessionId, string physicalDatabaseName);

        [System.ServiceModel.OperationContractAttribute()]
        int GetTermbaseConceptCount(string sessionId, string physicalDatabaseName);

        [System.ServiceModel.OperationContractAttribute()]
        string GetTermbaseLanguages(string sessionId, string physicalDatabaseName);

        [System.ServiceModel.OperationContractAttribute()]
        string GetTermbaseStatistics(string sessionId, string physicalDatabaseName);

        [System.ServiceModel.OperationContractAttribute()]
        void ActivateTermbaseFilter(string sessionId, string physicalDatabaseName, int filterId);

        [System.ServiceModel.OperationContractAttribute()]
        string GetConcept(string sessionId, string physicalDatabaseName, int conceptId, int termbaseUserId, bool fromExport, int activeCatalogueObjectId, bool fullForm);

        /// <summary>
        /// In WCF an out parameter becomes part of the reply message, so ptag is returned alongside
        /// the string result.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        string GetBLOB(string sessionId, string physicalDatabaseName, int blobID, out string ptag);

        [System.ServiceModel.OperationContractAttribute()]
        string GetCatalogXmlRepresentationForType(string sessionId, string physicalDatabaseName, int objectType, int termbaseUserId, bool needDescription);

        [System.ServiceModel.OperationContractAttribute()]
        string GetObjectXMLRepresentation(string sessionId, string physicalDatabaseName, int termbaseUserId, int objectId);

        /// <summary>
        /// Takes one MultiTermSearchParams plus an array of per-termbase TermbaseSearchParams;
        /// searchInfo is an out array sent back in the reply with the concept strings.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        string[] LookupConcepts(string sessionId, string physicalDatabaseName, int termbaseUserId, int activeCatalogueObjectId, int activeFilterId, Garletor.MultiTerm.Server.WebServices.TermbaseSearchParams[] termbasesParams, Garletor.MultiTerm.Core.Common.Search.MultiTermSearchParams multiSearchParams, int minScore, int direction, out Garletor.MultiTerm.Core.Common.Search.SearchInfo[] searchInfo);

        /// <summary>
        /// Same inputs as LookupConcepts except that it has no direction argument.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        string[] LookupConceptsAndTerms(string sessionId, string physicalDatabaseName, int termbaseUserId, int activeCatalogueObjectId, int activeFilterId, Garletor.MultiTerm.Server.WebServices.TermbaseSearchParams[] termbasesParams, Garletor.MultiTerm.Core.Common.Search.MultiTermSearchParams multiSearchParams, int minScore, out Garletor.MultiTerm.Core.Common.Search.SearchInfo[] searchInfo);

        /// <summary>
        /// Batch form: takes an array of MultiTermSearchParams in one call, has no direction and
        /// returns no searchInfo.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        string[] LookupConceptsForBatch(string sessionId, string physicalDatabaseName, int termbaseUserId, int activeCatalogueObjectId, int activeFilterId, Garletor.MultiTerm.Server.WebServices.TermbaseSearchParams[] termbasesParams, Garletor.MultiTerm.Core.Common.Search.MultiTermSearchParams[] multiSearchParamsArray, int minScore);

        /// <summary>
        /// Takes an array of search parameter sets and a direction, and returns searchInfo like
        /// LookupConcepts.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        string[] LookupConceptsForLetters(string sessionId, string physicalDatabaseName, int termbaseUserId, int activeCatalogueObjectId, int activeFilterId, Garletor.MultiTerm.Server.WebServices.TermbaseSearchParams[] termbasesParams, Garletor.MultiTerm.Core.Common.Search.MultiTermSearchParams[] multiSearchParamsArray, int minScore, int direction, out Garletor.MultiTerm.Core.Common.Search.SearchInfo[] searchInfo);

        /// <summary>
        /// multiSearchParamsArray is a jagged array, an array of MultiTermSearchParams arrays, and
        /// this operation takes no termbase user, catalogue or score arguments.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        bool[] HitsFoundForLettersForBatch(string sessionId, string physicalDatabaseName, int activeFilterId, Garletor.MultiTerm.Server.WebServices.TermbaseSearchParams[] termbasesParams, Garletor.MultiTerm.Core.Common.Search.MultiTermSearchParams[][] multiSearchParamsArray);

        /// <summary>
        /// Returns bools rather than concept strings, for callers that only need to know whether
        /// searches hit.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        bool[] HitsFoundForBatch(string sessionId, string physicalDatabaseName, int termbaseUserId, int activeCatalogueObjectId, int activeFilterId, Garletor.MultiTerm.Server.WebServices.TermbaseSearchParams[] termbasesParams, Garletor.MultiTerm.Core.Common.Search.MultiTermSearchParams[] multiSearchParamsArray, int minScore);

        [System.ServiceModel.OperationContractAttribute()]
        string GetTermbases(string sessionId);

        [System.ServiceModel.OperationContractAttribute()]
        bool TermbaseExists(string sessionId, string termbaseName);

        [System.ServiceModel.OperationContractAttribute()]
        void JobAbort(string sessionId, string jobId);

        /// <summary>
        /// Returns a string, and JobAbort, JobGetStatus and JobGetOutputFilePathforExport each take
        /// a string jobId.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        string JobCreate(string sessionId, string physicalDatabaseName, int jobType, int catalogueId, int termbaseUserId, string initData);

        [System.ServiceModel.OperationContractAttribute()]
        string JobsGetFolderLocation(string sessionId);

        [System.ServiceModel.OperationContractAttribute()]
        string JobGetOutputFilePathforExport(string sessionId, string jobId);

        [System.ServiceModel.OperationContractAttribute()]
        string JobGetStatus(string sessionId, string jobId);

        [System.ServiceModel.OperationContractAttribute()]
        string[] GetAllTermbaseFields(string sessionId, string physicalDatabaseName, int termbaseUserId);
    }
}
