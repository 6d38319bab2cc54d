/*
 * Exposes termbase operations as a WCF service by forwarding each call to a terminology connection
 * provider, and GetTerminologyServer builds a new MultiTermServerFacadeService for every call.
 * Most calls name a termbase by a cookie string built from the physical database name and the
 * session id, so LogIn and ConnectToTermbase supply the values later calls pass back. The public
 * lookup and hit-check methods first activate an optional filter. They then search all termbases
 * at once or, when a filter is active and several termbases are given, one termbase at a time, and
 * they deactivate the filter in a finally block. Hits become concept XML strings, deduplicated by
 * entry id and packed into flat string arrays whose layout differs per method, while
 * GetAllTermbaseFields flattens the termbase definition XML into six strings per field.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.ServiceModel.Activation;
using System.Xml;

using log4net;
using log4net.Config;

using Garletor.Core.PluginFramework;
using Garletor.MultiTerm.Core.Common.Search;
using System.Text;

using Garletor.MultiTerm.Server.Facade;

using Garletor.MultiTerm.Core.Contracts;

using CoreTermbaseSearchParams = Garletor.MultiTerm.Core.Common.Search.TermbaseSearchParams;

namespace Garletor.MultiTerm.Server.WebServices
{
    /// <summary>
    /// IncludeExceptionDetailInFaults makes WCF put exception details into the fault messages sent
    /// to clients, including the messages of the InvalidOperationException wrappers thrown below.
    /// ASP.NET compatibility mode is permitted but not required.
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = true)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class MultiTermIntegrationService : IMultiTermIntegrationService
    {
        /// <summary>
        /// Shared by every instance and assigned once in the static constructor, after log4net has
        /// been configured.
        /// </summary>
        private static ILog log;
        /// <summary>
        /// Object id that GetAllTermbaseFields passes to GetObjectXMLRepresentation to read the
        /// termbase definition XML; set to -2 in the static constructor.
        /// </summary>
        private static readonly int TERMBASE_DEFINITION_ID;
        /// <summary>
        /// Joins picklist values into one string in GetLevelFieldsForNode; the values a, b and c
        /// become "a|b|c".
        /// </summary>
        private static readonly string ATTRIBUTE_VALUE_SEPARATOR;
        /// <summary>
        /// Data type text that marks a field as a picklist. Only for such fields are PicklistValue
        /// nodes read; every other field gets an empty string in that slot.
        /// </summary>
        private const string FIELD_PICKLIST_TYPE = "Picklist";
		/// <summary>
		/// Bit flags combined per field in GetLevelFieldsForNode and sent as a decimal string. A
		/// required, multiple field gives 0x0804, sent as "2052". GetLevelFieldsForNode sets only
		/// IS_REQUIRED, IS_MULTIPLE and IS_READONLY.
		/// </summary>
		[Flags]
		public enum AttributeFlags
		{
			UNASSIGNED = 0x0000,
			IS_HIDDEN = 0x0001,
			IS_READONLY = 0x0002,
			IS_REQUIRED = 0x0004,
			IS_INCLUDED_IN_TRANSLATION_KIT = 0x0008,
			IS_MULTIPLE = 0x0800
		}

		/// <summary>
		/// XmlConfigurator.Configure reads the log4net settings from the application configuration,
		/// so logging is set up before the logger is fetched and before any instance method writes
		/// to it.
		/// </summary>
		static MultiTermIntegrationService()
        {
            //The static constructor is called as a side-effect of the first time a
            //static member of the type is invoked or a type is allocated via new.
            //Not the constructor called when an object is instantiated
            TERMBASE_DEFINITION_ID = -2;
            ATTRIBUTE_VALUE_SEPARATOR = "|";
            XmlConfigurator.Configure();
            log = LogManager.GetLogger(typeof(MultiTermIntegrationService));
        }

        public MultiTermIntegrationService()
        {
        }

        /// <summary>
        /// Every call builds a new facade, and this class keeps no provider between calls. Session
        /// and termbase identity travel only in the sessionId and cookie arguments.
        /// </summary>
        private ITerminologyConnectionProvider GetTerminologyServer()
        {
            return new MultiTermServerFacadeService();
        }

        public string LogIn()
        {
            if (log.IsDebugEnabled)
            {
                log.Debug("ServerLogIn");
            }

            int tempUserID;
            string sessionID;
            // The user name comes from the current thread principal, and a new GUID is passed on
            // every login. Only the session id is returned; the temporary user id out value is
            // dropped.
            GetTerminologyServer().ServerLogIn("localhost", Thread.CurrentPrincipal.Identity.Name, false, Guid.NewGuid().ToString(), "localhost", "WorldServer", false, out sessionID, out tempUserID);
            return sessionID;
        }

        public bool LogOut(string sessionId)
        {
            if (log.IsDebugEnabled)
            {
                log.Debug("ServerLogOut");
            }

            return GetTerminologyServer().ServerLogOut(sessionId);
        }

        /// <summary>
        /// Returns null instead of throwing when ServerConnect reports failure. On success, the
        /// physical database name in the result is the value later calls pass as
        /// physicalDatabaseName to build termbase cookies.
        /// </summary>
        public TermbaseConnectionInfo ConnectToTermbase(string sessionId, string termbaseName)
        {
            int termbaseUserId = 0;
            string physicalDBName = "";

            bool result = GetTerminologyServer().ServerConnect(sessionId, termbaseName, out termbaseUserId, out physicalDBName);

            if (result == false) return null;

            TermbaseConnectionInfo conn = new TermbaseConnectionInfo();
            conn.PhysicalDatabaseName = physicalDBName;
            conn.TermbaseUserId = termbaseUserId;

            return conn;
        }

        public void DisconnectFromTermbase(string sessionId, string physicalDatabaseName)
        {
            GetTerminologyServer().ServerDisconnect(sessionId, physicalDatabaseName);
        }

        /// <summary>
        /// This and the neighbouring wrappers build a termbase cookie with GetTermbaseCookie from
        /// the physical database name and session id, then return the facade's result unchanged.
        /// </summary>
        public int GetTermbaseConceptCount(string sessionId, string physicalDatabaseName)
        {
            return GetTerminologyServer().TermbaseGetEntryCount(GetTermbaseCookie(physicalDatabaseName, sessionId));
        }

        public string GetTermbaseLanguages(string sessionId, string physicalDatabaseName)
        {
            string languages;
            GetTerminologyServer().TermbaseLanguagesRead(GetTermbaseCookie(physicalDatabaseName, sessionId), out languages);

            return languages;
        }

        public string GetTermbaseStatistics(string sessionId, string physicalDatabaseName)
        {
            return GetTerminologyServer().TermbaseStatistics(GetTermbaseCookie(physicalDatabaseName, sessionId));
        }

        public void ActivateTermbaseFilter(string sessionId, string physicalDatabaseName, int filterId)
        {
            GetTerminologyServer().TermbaseActivateFilter(GetTermbaseCookie(physicalDatabaseName, sessionId), filterId);
        }

        public string GetConcept(string sessionId, string physicalDatabaseName, int conceptId, int termbaseUserId, bool fromExport, int activeCatalogueObjectId, bool fullForm)
        {
            // Passes false for the facade's readOnly argument, unlike the lookup methods, which
            // fetch concepts with readOnly set to true.
            return GetTerminologyServer().TermbaseGetConceptX(GetTermbaseCookie(physicalDatabaseName, sessionId), conceptId, termbaseUserId, fromExport, false, activeCatalogueObjectId, fullForm);
        }

        /// <summary>
        /// The ptag out value is passed straight through from the facade, and the method returns
        /// the facade's last out value.
        /// </summary>
        public string GetBLOB(string sessionId, string physicalDatabaseName, int blobID, out string ptag)
        {
            string b64;
            GetTerminologyServer().TermbaseGetBLOB(GetTermbaseCookie(physicalDatabaseName, sessionId), blobID, out ptag, out b64);

            return b64;
        }

        public string GetCatalogXmlRepresentationForType(string sessionId, string physicalDatabaseName, int objectType, int termbaseUserId, bool needDescription)
        {
            return GetTerminologyServer().GetCatalogXMLRepresentationForType(GetTermbaseCookie(physicalDatabaseName, sessionId), termbaseUserId, objectType, needDescription);
        }

        public string GetObjectXMLRepresentation(string sessionId, string physicalDatabaseName, int termbaseUserId, int objectId)
        {
            return GetTerminologyServer().GetObjectXMLRepresentation(GetTermbaseCookie(physicalDatabaseName, sessionId), termbaseUserId, objectId);
        }

        /// <summary>
        /// Like LookupConceptsForLetters, but is not specific to Trados.
        /// </summary>
        public string[] LookupConcepts(string sessionId,
                string physicalDatabaseName,
                int termbaseUserId,
                int activeCatalogueObjectId,
                int activeFilterId,
                TermbaseSearchParams[] termbasesParams,
                MultiTermSearchParams multiSearchParams,
                int minScore,
				int direction,
				out SearchInfo[] searchInfo)
        {
            // The server and cookie are created before the try block so that the finally block can
            // deactivate the filter with the same cookie.
            ITerminologyConnectionProvider server = GetTerminologyServer();
            string termbaseCookie = GetTermbaseCookie(physicalDatabaseName, sessionId);

            // Apply filter (this reads the filter)
            try
            {
               // A filter id of -1 means no filter. Any other id is activated here and deactivated
               // in the finally block, whether the search returns or throws.
               if (activeFilterId != -1)
               {
                   server.TermbaseActivateFilter(termbaseCookie, activeFilterId);
				}
				// One combined search is used when no filter is active or at most one termbase is
				// given; otherwise each termbase is searched on its own. Filter 7 with three
				// termbases gives three single-termbase searches.
				if (activeFilterId == -1 || termbasesParams.Length <= 1)
				{
					return LookupConcepts(sessionId,
									  physicalDatabaseName,
									  termbaseUserId,
									  activeCatalogueObjectId,
									  termbasesParams,
									  multiSearchParams,
									  minScore,
									  direction,
									  out searchInfo);
				}
				else
				{
					// So Multisearch will run one lookup per Termbase
					// and filter each one individually.
					SearchInfo[][] searchInfos = new SearchInfo[termbasesParams.Length][];
					string[][] returns = new string[termbasesParams.Length][];
					int i = 0;
					int returnsLengths = 0;
					foreach (TermbaseSearchParams termbaseParams in termbasesParams)
					{

						// Each per-termbase call builds its own entry dictionary, so a concept
						// found through two termbases appears twice in the merged result.
						string[] returnValue = LookupConcepts(sessionId,
														 physicalDatabaseName,
														 termbaseUserId,
														 activeCatalogueObjectId,
														 new TermbaseSearchParams[] { termbaseParams },
														 multiSearchParams,
														 minScore,
														 direction,
														 out searchInfos[i]);
						// This running total sizes the merged array; per-termbase results of 2, 0
						// and 3 strings give 5.
						returnsLengths += returnValue.Length;
						returns[i] = returnValue;
						i++;
					}

					// Holds one SearchInfo per termbase, in termbasesParams order, each taken from
					// that termbase's single-termbase search.
					searchInfo = new SearchInfo[termbasesParams.Length];
					string[] allReturns = new string[returnsLengths];
					i = 0;
					foreach (SearchInfo[] siArr in searchInfos)
					{
						//There can only one so we take the first
						searchInfo[i++] = siArr[0];
					}
					// returnsLengths now serves as the write offset. With result lengths 2, 0 and
					// 3, the copies start at offsets 0, 2 and 2, and the final array keeps
					// termbase order.
					i = 0;
					returnsLengths = 0;
					for (; i < termbasesParams.Length; ++i)
					{
						string[] curReturn = returns[i];
						Array.Copy(curReturn, 0, allReturns, returnsLengths, curReturn.Length);
						returnsLengths += curReturn.Length;
					}
					return allReturns;
				}
			}
            catch (Exception ex)
            {
                //Log the exception if it is a fatal one
                if (LogFatalException(ex))
                {
                    //Now after logging the fatal exception re-throw the safe exception
                    throw GetSafeException(ex);
                }
                // Otherwise, propagate the original exception
                throw;
            }
            finally
            {
                // Runs after a return or a throw from the try block, so an activated filter does
                // not stay active after this call.
                if (activeFilterId != -1)
                {
                    server.TermbaseDeactivateFilter(termbaseCookie, activeFilterId);
                }
            }
		}

		/// <summary>
		/// Runs one search over the given termbases and returns one concept XML string per distinct
		/// entry id among hits that pass minScore. Any filter was already activated by the caller.
		/// </summary>
		private string[] LookupConcepts(string sessionId,
			  string physicalDatabaseName,
			  int termbaseUserId,
			  int activeCatalogueObjectId,
			  TermbaseSearchParams[] termbasesParams,
			  MultiTermSearchParams multiSearchParams,
			  int minScore,
			  int direction,
			  out SearchInfo[] searchInfo)
		{
			ITerminologyConnectionProvider server = GetTerminologyServer();
			string termbaseCookie = GetTermbaseCookie(physicalDatabaseName, sessionId);

			// apply the filter (it has already been read)
			HitTerm[] searchTerms = null;
			// A direction of 1 calls MultisearchPrev and 2 calls MultisearchNext. Any other value,
			// including 0, runs a plain Multisearch.
			switch (direction)
			{
				case 1:		// prev
					searchTerms = server.MultisearchPrev(ConvertTermbaseSearchParams(sessionId, termbasesParams), new MultiTermSearchParams[] { multiSearchParams }, out searchInfo);
					break;
				case 2:		// next
					searchTerms = server.MultisearchNext(ConvertTermbaseSearchParams(sessionId, termbasesParams), new MultiTermSearchParams[] { multiSearchParams }, out searchInfo);
					break;
				default:
					searchTerms = server.Multisearch(ConvertTermbaseSearchParams(sessionId, termbasesParams), new MultiTermSearchParams[] { multiSearchParams }, out searchInfo);
					break;
			}
			if (log.IsDebugEnabled)
				log.DebugFormat("LookupConcepts: searchTerms: {0}", searchTerms.Length);

			IDictionary<int, string> entries = new Dictionary<int, string>();
			// A minScore of zero or less turns off score filtering. With minScore 70, a hit
			// scoring 69 is skipped and one scoring 70 is kept.
			bool checkScore = minScore > 0;

			foreach (HitTerm hit in searchTerms)
			{
				if (checkScore && hit.Score < minScore)
				{
					// Skip this one because it doesn't meet the minimum score
				}
				else
				{
					int entryId = hit.EntryId;
					// Hits on several terms of the same concept fetch its XML only once; later
					// hits with that entry id add nothing.
					if (!entries.ContainsKey(entryId))
					{
						// Concepts are fetched read-only and not in full form, shaped by the
						// caller's catalogue object id.
						string returnXML = server.TermbaseGetConceptX(termbaseCookie, entryId, termbaseUserId, /* fromExport */ false, /*readOnly*/ true, activeCatalogueObjectId, /* fullForm */ false);
						entries[entryId] = returnXML;
					}
				}
			}

			// Only the XML strings are returned, without entry ids, so callers get one string per
			// distinct entry.
			ICollection<string> returnCollection = entries.Values;
			string[] returnArray = new string[returnCollection.Count];
			returnCollection.CopyTo(returnArray, 0);

			return returnArray;
		}

        /// <summary>
        /// This method should return the proper terms as we do need to return all hits per concept.
        /// </summary>
        public string[] LookupConceptsAndTerms(string sessionId,
                string physicalDatabaseName,
                int termbaseUserId,
                int activeCatalogueObjectId,
                int activeFilterId,
                TermbaseSearchParams[] termbasesParams,
                MultiTermSearchParams multiSearchParams,
                int minScore,
                out SearchInfo[] searchInfo)
        {
            ITerminologyConnectionProvider server = GetTerminologyServer();
            string termbaseCookie = GetTermbaseCookie(physicalDatabaseName, sessionId);

            // Apply filter (this reads the filter)
            try
            {
               if (activeFilterId != -1)
               {
                   server.TermbaseActivateFilter(termbaseCookie, activeFilterId);
               }

               // Uses the same dispatch as LookupConcepts but takes no direction, because the
               // private overload always runs a plain Multisearch.
               if (activeFilterId == -1 || termbasesParams.Length <= 1)
               {
                    return LookupConceptsAndTerms(sessionId,
                                                  physicalDatabaseName,
                                                  termbaseUserId,
                                                  activeCatalogueObjectId,
                                                  termbasesParams,
                                                  multiSearchParams,
                                                  minScore,
                                                  out searchInfo);
               }
               else
               {
                    // So Multisearch will run one lookup per Termbase
                    // and filter each one individually.
                    SearchInfo[][] searchInfos = new SearchInfo[termbasesParams.Length][];
                    string[][] returns = new string[termbasesParams.Length][];
                    int i = 0;
                    int returnsLengths = 0;
                    foreach (TermbaseSearchParams termbaseParams in termbasesParams)
                    {

                        // The per-termbase calls each track term ids separately, and their
                        // four-string groups are concatenated in termbasesParams order.
                        string[] returnValue = LookupConceptsAndTerms(sessionId,
								physicalDatabaseName,
                                termbaseUserId,
								activeCatalogueObjectId, 
								new TermbaseSearchParams[] { termbaseParams },
                                multiSearchParams,
								minScore, 
								out searchInfos[i]);
                        returnsLengths += returnValue.Length;
                        returns[i] = returnValue;
                        i++;
                    }

                    // Holds one SearchInfo per termbase, in the same order as the merged results.
                    searchInfo = new SearchInfo[termbasesParams.Length];
                    string[] allReturns = new string[returnsLengths];
                    i = 0;
                    foreach (SearchInfo[] siArr in searchInfos)
                    {
						//There can only one so we take the first
						searchInfo[i++] = siArr[0];
                    }
                    i = 0;
                    returnsLengths = 0;
                    for (; i < termbasesParams.Length; ++i)
                    {
                        string[] curReturn = returns[i];
                        Array.Copy(curReturn, 0, allReturns, returnsLengths, curReturn.Length);
                        returnsLengths += curReturn.Length;
                    }
                    return allReturns;
               }
            }  
            catch (Exception ex)
            {
                //Log the exception if it is a fatal one
                if (LogFatalException(ex))
                {
                    //Now after logging the fatal exception re-throw the safe exception
                    throw GetSafeException(ex);
                }
                // Otherwise, propagate the original exception
                throw;
            }
            finally
            {
                // Deactivates the filter activated above on both the return path and the exception
                // path.
                if (activeFilterId != -1)
                {
                    server.TermbaseDeactivateFilter(termbaseCookie, activeFilterId);
                }
            }
        }

        /// <summary>
        /// Returns a flat array of four strings per accepted hit: the entry id, the entry XML, the
        /// term text and the score, the last two written as text.
        /// </summary>
        private string[] LookupConceptsAndTerms(string sessionId,
                string physicalDatabaseName,
                int termbaseUserId,
                int activeCatalogueObjectId,
                TermbaseSearchParams[] termbasesParams,
                MultiTermSearchParams multiSearchParams,
                int minScore,
				out SearchInfo[] searchInfo)
        {
            ITerminologyConnectionProvider server = GetTerminologyServer();
            string termbaseCookie = GetTermbaseCookie(physicalDatabaseName, sessionId);
			HitTerm[] searchTerms = server.Multisearch(ConvertTermbaseSearchParams(sessionId, termbasesParams), new MultiTermSearchParams[] { multiSearchParams }, out searchInfo);
			if(log.IsDebugEnabled)
				log.DebugFormat("LookupConceptsAndTerms: searchTerms: {0}", searchTerms.Length);

            // Add all entry IDs into a dictionary as we do not want to return duplicates.
            IDictionary<int, List<int>> entries = new Dictionary<int, List<int>>();
            // A minScore of zero or less accepts every hit; otherwise hits scoring below it are
            // skipped before any entry handling.
            bool checkScore = minScore > 0;
            List<string> results = new List<string>();

            foreach (HitTerm hit in searchTerms)
            {
                if (checkScore && hit.Score < minScore)
                {
                    // Skip this one because it doesn't meet the minimum score
                }
                else
                {
                    int entryId = hit.EntryId;
                    List<int> termIds = null;
                    // The first hit for an entry carries its XML. Later hits on other terms of
                    // that entry carry an empty XML slot, and a repeated term id adds nothing.
                    // Hits (entry 5, term 10), (5, 11) and (5, 10) give eight strings: "5", XML,
                    // term, score, "5", "", term, score.
                    if (entries.ContainsKey(entryId))
                    {
                        termIds = entries[entryId];
                        if (!termIds.Contains(hit.TermId))
                        {
                            results.Add(entryId + "");//Entry ID
                            results.Add("");//This is the entry XML but returning an empty string just to create indexes matches in the Trados App as we do not want to return the same Entry for another term hit.
                            results.Add(hit.Term);//Term
                            results.Add(hit.Score + "");//Score
                            termIds.Add(hit.TermId);
                        }
                    }
                    else
                    {
                        string entryXML = server.TermbaseGetConceptX(termbaseCookie, entryId, termbaseUserId, /*fromExport*/ false, /*readOnly*/ true, activeCatalogueObjectId, /*full form*/false);
                        results.Add(entryId + "");//Entry ID
                        results.Add(entryXML);//Entry XML
                        results.Add(hit.Term);//Term
                        results.Add(hit.Score + "");//Score
                        // A new term id list per entry records which of its terms have already
                        // been emitted.
                        termIds = new List<int>();
                        termIds.Add(hit.TermId);
                        entries[entryId] = termIds;
                    }
                }
            }

            // The array length is always a multiple of four, because each accepted hit adds
            // exactly four strings.
            return results.ToArray();
        }

        /// <summary>
        /// Unlike the other lookups, this returns no SearchInfo and takes no direction. Every
        /// parameter set in multiSearchParamsArray is searched against the termbases.
        /// </summary>
        public string[] LookupConceptsForBatch(string sessionId,
                string physicalDatabaseName,
                int termbaseUserId,
                int activeCatalogueObjectId,
                int activeFilterId,
                TermbaseSearchParams[] termbasesParams,
                MultiTermSearchParams[] multiSearchParamsArray,
                int minScore)
        {
            ITerminologyConnectionProvider server = GetTerminologyServer();
            string termbaseCookie = GetTermbaseCookie(physicalDatabaseName, sessionId);

            // Apply filter (this reads the filter)
            try
            {
               if (activeFilterId != -1)
               {
                   server.TermbaseActivateFilter(termbaseCookie, activeFilterId);
               }

               // With no filter, or with at most one termbase, one call covers all termbases.
               // Otherwise each termbase is given the whole multiSearchParamsArray on its own.
               if (activeFilterId == -1 || termbasesParams.Length <= 1)
               {
                    return LookupConceptsForBatch(sessionId,
                                                          physicalDatabaseName,
                                                          termbaseUserId,
                                                          activeCatalogueObjectId,
                                                          termbasesParams,
                                                          multiSearchParamsArray,
                                                          minScore);
               }
               else
               {
                    // So Multisearch will run one lookup per Termbase
                    // and filter each one individually.
                    string[][] returns = new string[termbasesParams.Length][];
                    int i = 0;
                    int returnsLengths = 0;
                    foreach (TermbaseSearchParams termbaseParams in termbasesParams)
                    {

                        // Each per-termbase call keeps its own entry dictionary, so an entry found
                        // through two termbases appears twice after merging.
                        string[] returnValue = LookupConceptsForBatch(sessionId,
                                physicalDatabaseName,
                                termbaseUserId,
                                activeCatalogueObjectId,
                                new TermbaseSearchParams[] { termbaseParams },
                                multiSearchParamsArray,
                                minScore);
                        returnsLengths += returnValue.Length;
                        returns[i] = returnValue;
                        i++;
                    }

                    // Concatenates the id and XML pairs in termbasesParams order, using the same
                    // offset technique as LookupConcepts.
                    string[] allReturns = new string[returnsLengths];
                    i = 0;
                    returnsLengths = 0;
                    for (; i < termbasesParams.Length; ++i)
                    {
                        string[] curReturn = returns[i];
                        Array.Copy(curReturn, 0, allReturns, returnsLengths, curReturn.Length);
                        returnsLengths += curReturn.Length;
                    }
                    return allReturns;
               }
            }                                                     
            catch (Exception ex)
            {
                //Log the exception if it is a fatal one
                if (LogFatalException(ex))
                {
                    //Now after logging the fatal exception re-throw the safe exception
                    throw GetSafeException(ex);
                }
                // Otherwise, propagate the original exception
                throw;
            }
            finally
            {
                // Deactivates the filter activated above on both the return path and the exception
                // path.
                if (activeFilterId != -1)
                {
                    server.TermbaseDeactivateFilter(termbaseCookie, activeFilterId);
                }
            }
        }

        /// <summary>
        /// For each search parameter set, runs a Multisearch over all given termbases and appends
        /// two strings per newly seen entry: its id and its concept XML.
        /// </summary>
        private string[] LookupConceptsForBatch(string sessionId,
				string physicalDatabaseName,
				int termbaseUserId,
				int activeCatalogueObjectId,
				TermbaseSearchParams[] termbasesParams,
				MultiTermSearchParams[] multiSearchParamsArray,
				int minScore)
		{
			ITerminologyConnectionProvider server = GetTerminologyServer();
			string termbaseCookie = GetTermbaseCookie(physicalDatabaseName, sessionId);

			List<string> results = new List<string>();
			SearchInfo[][] searchInfos = new SearchInfo[multiSearchParamsArray.Length][];
			int i = 0;
			// The dictionary spans all search parameter sets, so a concept matched by two sets is
			// returned once; only its keys are used.
			IDictionary<int, string> entries = new Dictionary<int, string>();

			/** Perform a Multisearch for each multiSearchParams in the specified
			 *  MultiTermSearchParams[] array. */
			foreach (MultiTermSearchParams multiSearchParams in multiSearchParamsArray)
			{
				HitTerm[] searchTerms = server.Multisearch(ConvertTermbaseSearchParams(sessionId, termbasesParams), new MultiTermSearchParams[] { multiSearchParams }, out searchInfos[i++]);
				// A minScore of zero or less accepts every hit from this set.
				bool checkScore = minScore > 0;

				foreach (HitTerm hit in searchTerms)
				{
					if (checkScore && hit.Score < minScore)
					{
						// Skip this one because it doesn't meet the minimum score
					}
					else
					{
						int entryId = hit.EntryId;
						if (!entries.ContainsKey(entryId))
						{
							// Sets matching entries {3, 4} and then {4, 9} yield "3", XML of 3,
							// "4", XML of 4, "9", XML of 9.
							string returnXML = server.TermbaseGetConceptX(termbaseCookie, entryId, termbaseUserId, /* fromExport */ false, /*readOnly*/ true, activeCatalogueObjectId, /* fullForm */ false);

							results.Add(entryId + "");
							results.Add(returnXML);
							entries[entryId] = "";
						}
					}
				}
			}

			// The array length is always even, with ids at even indexes and XML at odd ones.
			return results.ToArray();
		}

        /// <summary>
        /// Performs a multiSearch based upon the specified params, where the
        /// search expression is in the language(s) specified, and the targetRequired
        /// parameter is set based upon the pSearchStatus.  Will search in both
        /// directions between sourceLocale and targetLocale.
        /// </summary>
        public string[] LookupConceptsForLetters(
                string sessionId,
                string physicalDatabaseName,
                int termbaseUserId,
                int activeCatalogueObjectId,
                int activeFilterId,
                TermbaseSearchParams[] termbasesParams,
                MultiTermSearchParams[] multiSearchParamsArray,
                int minScore,
				int direction,
				out SearchInfo[] searchInfo)
        {
            // The server and cookie are created before the try block so that the finally block can
            // deactivate the filter with the same cookie.
            ITerminologyConnectionProvider server = GetTerminologyServer();
            string termbaseCookie = GetTermbaseCookie(physicalDatabaseName, sessionId);

            try
            {
               // A filter id of -1 means no filter. Any other id stays active for every search
               // below and is deactivated in the finally block.
               if (activeFilterId != -1)
               {
                   server.TermbaseActivateFilter(termbaseCookie, activeFilterId);
           	   }

               List<string> results = new List<string>();
               SearchInfo[][] searchInfos = new SearchInfo[multiSearchParamsArray.Length][];
               int i = 0;
				int startPos = 0;
				IDictionary<int, string> entries = new Dictionary<int, string>();
				// With a non-zero direction, termbasesParams is split into equal consecutive
				// slices, one per search parameter set. With 6 termbase entries and 2 sets, set 0
				// gets indexes 0 to 2 and set 1 gets 3 to 5. Integer division drops any remainder,
				// so with 7 entries index 6 is not searched.
				int termbaseTimes = 0;
				if (direction != 0)
					termbaseTimes = termbasesParams.Length / multiSearchParamsArray.Length;

				/** Perform a Multisearch for each multiSearchParams in the specified
				 *  MultiTermSearchParams[] array, where the first dimension is the source
				 *  language and the second dimension is the target language */
				foreach (MultiTermSearchParams multiSearchParams in multiSearchParamsArray)
				{
					CoreTermbaseSearchParams[] tbParams = null;
					switch (direction)
					{
						case 1:		// prev
							tbParams = ConvertTermbaseSearchParams(sessionId, termbasesParams, startPos, termbaseTimes);
							startPos += termbaseTimes;
							break;
						case 2:		// next
							tbParams = ConvertTermbaseSearchParams(sessionId, termbasesParams, startPos, termbaseTimes);
							startPos += termbaseTimes;
							break;
						default:
							// With direction 0, or with any value other than 1 or 2, every set
							// searches all termbases.
							tbParams = ConvertTermbaseSearchParams(sessionId, termbasesParams);
							break;
					}
					// The result list and entry dictionary are shared across all sets. Concept XML
					// therefore accumulates in set order, and an entry already returned for an
					// earlier set is not added again.
					LookupConceptsForLetters(sessionId, physicalDatabaseName, termbaseUserId, activeCatalogueObjectId, activeFilterId, tbParams, multiSearchParams, minScore, direction, out searchInfos[i],
							results, entries);
					i++;
				}

				// Direction 0 sizes the array as sets times termbases, so 2 sets over 3 termbases
				// give 6 slots. Any other direction uses termbasesParams.Length. The slots are
				// filled by flattening each set's SearchInfo array in order.
				searchInfo = new SearchInfo[direction == 0 ? multiSearchParamsArray.Length * termbasesParams.Length : termbasesParams.Length];
				i = 0;
				foreach (SearchInfo[] siArr in searchInfos)
				{
					foreach (SearchInfo si in siArr)
					{
						searchInfo[i++] = si;
					}
				}

				// Only XML strings are returned, without entry ids, unlike LookupConceptsForBatch.
				return results.ToArray();
            }
            catch (Exception ex)
            {
                //Log the exception if it is a fatal one
                if (LogFatalException(ex))
                {
                    //Now after logging the fatal exception re-throw the safe exception
                    throw GetSafeException(ex);
                }
                // Otherwise, propagate the original exception
                throw;
            }
            finally
            {
                // Deactivates the filter activated above on both the return path and the exception
                // path.
                if (activeFilterId != -1)
                {
                    server.TermbaseDeactivateFilter(termbaseCookie, activeFilterId);
                }
            }
        }

        /// <summary>
        /// Chooses between one search over all given termbases and one search per termbase, as the
        /// public lookups do, but appends to the caller's shared list and dictionary instead of
        /// returning an array. The filter was activated by the caller, and only its id is checked
        /// here.
        /// </summary>
        private void LookupConceptsForLetters(
                string sessionId,
                string physicalDatabaseName,
                int termbaseUserId,
                int activeCatalogueObjectId,
                int activeFilterId,
                CoreTermbaseSearchParams[] termbasesParams,
                MultiTermSearchParams multiSearchParams,
                int minScore,
				int direction,
				out SearchInfo[] searchInfo, 
				List<string> result,
				IDictionary<int, string> entries)
        {
            if (activeFilterId == -1 || termbasesParams.Length <= 1)
            {
                LookupConceptsForLetters(sessionId,
                                         physicalDatabaseName,
                                         termbaseUserId,
                                         activeCatalogueObjectId,
                                         termbasesParams,
                                         multiSearchParams,
                                         minScore,
										 direction,
										 out searchInfo,
										 result,
										 entries);
            }
            else
            {
                // So Multisearch will run one lookup per Termbase
                // and filter each one individually.

				SearchInfo[][] searchInfos = new SearchInfo[termbasesParams.Length][];
                int i = 0;
                foreach (CoreTermbaseSearchParams termbaseParams in termbasesParams)
                {

                    LookupConceptsForLetters(sessionId,
                            physicalDatabaseName,
                            termbaseUserId,
                            activeCatalogueObjectId,
                            new CoreTermbaseSearchParams[] { termbaseParams },
                            multiSearchParams,
                            minScore,
							direction,
							out searchInfos[i],
							result,
							entries);
                    i++;
                }

				// Holds one SearchInfo per termbase, taken from each single-termbase search.
				searchInfo = new SearchInfo[termbasesParams.Length];
				i = 0;
				foreach (SearchInfo[] siArr in searchInfos)
				{
					searchInfo[i++] = siArr[0];
				}
			}
        }

        /// <summary>
        /// Runs the directional search for one parameter set and appends concept XML for each entry
        /// id not yet in the shared dictionary. The dictionary values are empty placeholders; the
        /// keys mark entries already emitted.
        /// </summary>
        private void LookupConceptsForLetters(
                string sessionId,
                string physicalDatabaseName,
                int termbaseUserId,
                int activeCatalogueObjectId,
                CoreTermbaseSearchParams[] termbasesParams,
                MultiTermSearchParams multiSearchParams,
                int minScore,
				int direction,
				out SearchInfo[] searchInfo,
				List<string> result,
				IDictionary<int, string> entries)
        {
            ITerminologyConnectionProvider server = GetTerminologyServer();
            string termbaseCookie = GetTermbaseCookie(physicalDatabaseName, sessionId);

            // apply the filter (it has already been read)
            HitTerm[] searchTerms = null;
            // A direction of 1 calls MultisearchPrev and 2 calls MultisearchNext. Any other value
            // runs a plain Multisearch.
            switch (direction)
            {
				case 1:		// prev
					searchTerms = server.MultisearchPrev(termbasesParams, new MultiTermSearchParams[] { multiSearchParams }, out searchInfo);
					break;
				case 2:		// next
					searchTerms = server.MultisearchNext(termbasesParams, new MultiTermSearchParams[] { multiSearchParams }, out searchInfo);
					break;
				default:
					searchTerms = server.Multisearch(termbasesParams, new MultiTermSearchParams[] { multiSearchParams }, out searchInfo);
					break;
            }
            bool checkScore = minScore > 0;

            foreach (HitTerm hit in searchTerms)
            {
                if (checkScore && hit.Score < minScore)
                {
                    // Skip this one because it doesn't meet the minimum score
                }
                else
                {
                    int entryId = hit.EntryId;
                    // Entries emitted by earlier parameter sets or termbases in the same request
                    // are skipped, because the dictionary comes from the public caller.
                    if (!entries.ContainsKey(entryId))
                    {
                        string returnXML = server.TermbaseGetConceptX(termbaseCookie, entryId, termbaseUserId, /* fromExport */ false, /*readOnly*/ true, activeCatalogueObjectId, /* fullForm */ false);
                        result.Add(returnXML);
                        entries[entryId] = "";
                    }
                }
            }
        }

        /// <summary>
        /// Returns true as soon as any search parameter set yields at least one hit over the given
        /// termbases, with no score check, and later sets are then not searched. An empty array
        /// gives false.
        /// </summary>
        private bool HitsFoundForLetters(
                string sessionId,
                TermbaseSearchParams[] termbasesParams,
                MultiTermSearchParams[] multiSearchParamsArray)
        {
            ITerminologyConnectionProvider server = GetTerminologyServer();

            SearchInfo[][] searchInfos = new SearchInfo[multiSearchParamsArray.Length][];
            int i = 0;

            foreach (MultiTermSearchParams multiSearchParams in multiSearchParamsArray)
            {
                HitTerm[] searchTerms = server.Multisearch(
						ConvertTermbaseSearchParams(sessionId, termbasesParams), new MultiTermSearchParams[] { multiSearchParams }, 
						out searchInfos[i++]);
                if (searchTerms.Length > 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// result[i] reports whether group i of multiSearchParamsArray finds any hit. With a filter
        /// active and several termbases, termbases are tried one at a time, and the first hit ends
        /// the loop for that group.
        /// </summary>
        public bool[] HitsFoundForLettersForBatch(
                string sessionId,
                string physicalDatabaseName,
                int activeFilterId,
                TermbaseSearchParams[] termbasesParams,
                MultiTermSearchParams[][] multiSearchParamsArray)
        {
            ITerminologyConnectionProvider server = GetTerminologyServer();
            string termbaseCookie = GetTermbaseCookie(physicalDatabaseName, sessionId);
            // Has one slot per group; an empty input array gives an empty result, though the
            // filter is still activated and deactivated.
            bool[] result = new bool[multiSearchParamsArray.Length];

            // Apply filter (this reads the filter)
            try
            {
                if (activeFilterId != -1)
                {
                    server.TermbaseActivateFilter(termbaseCookie, activeFilterId);
                }

                for (int i = 0; i < result.Length; ++i)
                {
                    if (activeFilterId == -1 || termbasesParams.Length <= 1)
                    {
                        result[i] = HitsFoundForLetters(sessionId, 
								termbasesParams, multiSearchParamsArray[i]);
                    }
                    else
                    {
                        // So Multisearch will run one lookup per Termbase
                        // and filter each one individually.
                        bool foundHit = false;

                        foreach (TermbaseSearchParams termbaseParams in termbasesParams)
                        {
                            foundHit = HitsFoundForLetters(sessionId,
                                    new TermbaseSearchParams[] { termbaseParams },
                                    multiSearchParamsArray[i]);
                            if (foundHit)
                            {
                                break;
                            }
                        }

                        result[i] = foundHit;
                    }
                }
            }
            catch (Exception ex)
            { 
               //Log the exception if it is a fatal one
                if (LogFatalException(ex))
                {
                    //Now after logging the fatal exception re-throw the safe exception
                    throw GetSafeException(ex);
                }
                // Otherwise, propagate the original exception
                throw;
            }
            finally
            {
                // Deactivates the filter before the result is returned, and also when a search
                // throws.
                if (activeFilterId != -1)
                {
                    server.TermbaseDeactivateFilter(termbaseCookie, activeFilterId);
                }
            }

            return result;
        }

        /// <summary>
        /// results[i] reports whether multiSearchParamsArray[i] finds at least one hit scoring
        /// minScore or more, searching termbase by termbase when a filter is active and several
        /// termbases are given.
        /// </summary>
        public bool[] HitsFoundForBatch(
                string sessionId,
                string physicalDatabaseName,
                int termbaseUserId,
                int activeCatalogueObjectId,
                int activeFilterId,
                TermbaseSearchParams[] termbasesParams,
				MultiTermSearchParams[] multiSearchParamsArray,
                int minScore
            )
        {
            ITerminologyConnectionProvider server = GetTerminologyServer();
            string termbaseCookie = GetTermbaseCookie(physicalDatabaseName, sessionId);
			
            // Apply filter (this reads the filter)
            try
            {
               if (activeFilterId != -1)
               {
                   server.TermbaseActivateFilter(termbaseCookie, activeFilterId);
               }

				bool[] results = new bool[multiSearchParamsArray.Length];
				SearchInfo[][] searchInfos = new SearchInfo[multiSearchParamsArray.Length][];

				/** Perform a Multisearch for each multiSearchParams in the specified
				 *  MultiTermSearchParams[] array. */
				int i = 0;

				foreach (MultiTermSearchParams multiSearchParams in multiSearchParamsArray)
				{
					if (activeFilterId == -1 || termbasesParams.Length <= 1)
					{
						results[i++] = HitsFound(sessionId,
											  termbasesParams,
											  multiSearchParams,
											  minScore);
					}
					else
					{
						// So Multisearch will run one lookup per Termbase
						// and filter each one individually.
						bool foundHit = false;

						// Stops at the first termbase that reports a qualifying hit; if none does,
						// foundHit stays false.
						foreach (TermbaseSearchParams termbaseParams in termbasesParams)
						{
							foundHit = HitsFound(sessionId,
											  new TermbaseSearchParams[] { termbaseParams },
											  multiSearchParams,
											  minScore);
							if (foundHit)
							{
								break;
							}
						}

						results[i++] = foundHit;
					}
				}

				return results;
            }
            catch (Exception ex)
            {
                //Log the exception if it is a fatal one
                if (LogFatalException(ex))
                {
                    //Now after logging the fatal exception re-throw the safe exception
                    throw GetSafeException(ex);
                }
                // Otherwise, propagate the original exception
                throw;
            }
            finally
            {
                // Deactivates the filter activated above on both the return path and the exception
                // path.
                if (activeFilterId != -1)
                {
                    server.TermbaseDeactivateFilter(termbaseCookie, activeFilterId);
                }
            }
        }

        /// <summary>
        /// With minScore zero or less, any hit counts. Otherwise the first hit scoring at least
        /// minScore returns true, and lower-scoring hits are only logged. With minScore 80 and
        /// scores 60 then 85, the result is true at the second hit.
        /// </summary>
        private bool HitsFound(string sessionId, 
				TermbaseSearchParams[] termbasesParams,
                MultiTermSearchParams multiSearchParams,
                 int minScore)
        {
			ITerminologyConnectionProvider server = GetTerminologyServer();
            SearchInfo[] searchInfos = null;
            bool checkScore = minScore > 0;

			HitTerm[] searchTerms = server.Multisearch(ConvertTermbaseSearchParams(sessionId, termbasesParams), new MultiTermSearchParams[] { multiSearchParams }, out searchInfos);
            if(log.IsDebugEnabled)
            {
                log.DebugFormat("HitsFound : searchTerms:{0} minScore:{1} TargetRequired:{2} SearchExpr:{3} MaxHits:{4}", searchTerms.Length, minScore, multiSearchParams.TargetRequired, multiSearchParams.SearchExpr, multiSearchParams.MaxHits);
            }

            if (!checkScore)
            {
                return (searchTerms != null && searchTerms.Length > 0);
            }
            foreach (HitTerm hit in searchTerms)
            {
                if (hit.Score >= minScore)
                {
                    if(log.IsDebugEnabled)
                    {
                        log.DebugFormat("HitsFound : score:{0}", hit.Score);
                    }
                    return true;
                }
                else
                {
                    if (log.IsDebugEnabled)
                    {
                        log.DebugFormat("HitsFound : Rejected score:{0}", hit.Score);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the termbase names and descriptions as an XML string.
        /// </summary>
        public string GetTermbases(string sessionId)
        {
            if(log.IsDebugEnabled)
            {
                log.Debug("ServerGetTermbases");
            }

            return GetTerminologyServer().ServerGetTermbases(sessionId);
        }

		public bool TermbaseExists(string sessionId, string termbaseName)
		{
			return GetTerminologyServer().ServerTermbaseExists(sessionId, termbaseName);
		}
        public void JobAbort(string sessionId, string jobId)
        {
            GetTerminologyServer().JobAbort(sessionId, jobId);
        }
                  
        /// <summary>
        /// Only JobCreate builds a termbase cookie. The other job calls pass the session id, the
        /// job id, or nothing to the facade.
        /// </summary>
        public string JobCreate(string sessionId, string physicalDatabaseName, int jobType, int catalogueId, int termbaseUserId, string initData)
        {
            return GetTerminologyServer().JobCreate(GetTermbaseCookie(physicalDatabaseName, sessionId), jobType, catalogueId, termbaseUserId, initData);
        }

        public string JobsGetFolderLocation(string sessionId)
		{
            return GetTerminologyServer().JobsGetFolderLocation();
		}

        public string JobGetOutputFilePathforExport(string sessionId, string jobId)
		{
            return GetTerminologyServer().JobGetOutputFilePathforExport(jobId);
		}

        public string JobGetStatus(string sessionId, string jobId)
        {
            return GetTerminologyServer().JobGetStatus(sessionId, jobId);
        }

        /// <summary>
        /// Reads the termbase definition as XML and returns six strings per field, with entry-level
        /// fields first, then term-level fields, then index-level fields.
        /// </summary>
        public string[] GetAllTermbaseFields(string sessionId, string physicalDatabaseName, int termbaseUserId)
        {
            string definitionString = GetTerminologyServer().GetObjectXMLRepresentation(GetTermbaseCookie(physicalDatabaseName, sessionId), termbaseUserId, TERMBASE_DEFINITION_ID);
            XmlDocument definitionDoc = new XmlDocument();
            // LoadXml throws an XmlException when the definition is not well-formed. That
            // exception reaches the caller, because this method has no catch.
            definitionDoc.LoadXml(definitionString);

            // No prefixes are added to the manager, and every XPath expression below uses
            // unprefixed element names.
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(definitionDoc.NameTable);
            // The level numbers written into the output are 0 for entry, 1 for term and 2 for
            // index. The term-level path is nested inside the index-level node.
            List<string> entryResult = GetLevelFieldsForTermbase(definitionDoc, nsmgr, "/Output/Object/Tree/Node[TextChild=\"Entry level\"]/Node[NodeType=\"1\"]", 0);
            List<string> termResult = GetLevelFieldsForTermbase(definitionDoc, nsmgr, "/Output/Object/Tree/Node[TextChild=\"Entry level\"]/Node[TextChild=\"Index level\"]/Node[TextChild=\"Term level\"]/Node[NodeType=\"1\"]", 1);
            List<string> indexResult = GetLevelFieldsForTermbase(definitionDoc, nsmgr, "/Output/Object/Tree/Node[TextChild=\"Entry level\"]/Node[TextChild=\"Index level\"]/Node[NodeType=\"1\"]", 2);

            entryResult.AddRange(termResult);
            entryResult.AddRange(indexResult);

            return entryResult.ToArray();
        }

        /// <summary>
        /// Each call has its own name list, so a duplicate field name is skipped within one level
        /// but can appear again at another level. An SEHException is logged and wrapped, and any
        /// other exception is rethrown unchanged.
        /// </summary>
        private List<string> GetLevelFieldsForTermbase(XmlDocument definitionDoc, XmlNamespaceManager nsmgr, string levelExpr, int level)
        {
            try
            {
                List<string> result = new List<string>();
                List<string> fieldNames = new List<string>();

                XmlNodeList levelNodes = definitionDoc.SelectNodes(levelExpr, nsmgr);
                // Field descriptions and structures are looked up by name under this single
                // TerminologyFields node for every level node visited.
                XmlNode terminologyFieldsNode = definitionDoc.SelectSingleNode("/Output/Object/TerminologyFields", nsmgr);

                foreach (XmlNode levelNode in levelNodes)
                {
                    GetLevelFieldsForNode(levelNode, terminologyFieldsNode, level, nsmgr, result, fieldNames);
                }

                return result;

            }
            catch (Exception ex)
            {
                //Log the exception if it is a fatal one
                if (LogFatalException(ex))
                {
                    //Now after logging the fatal exception re-throw the safe exception
                    throw GetSafeException(ex);
                }
                throw;
            }
        }

        /// <summary>
        /// Appends six strings per newly seen field name: the level, the name, the description or
        /// an empty string, the data type, the flag value, and the picklist values or an empty
        /// string.
        /// </summary>
        private void GetLevelFieldsForNode(XmlNode levelNode, XmlNode TerminologyFieldsNode, int level, XmlNamespaceManager nsmgr, List<string> levelFields, List<string> levelFieldNames)
        {
            XmlNode descriptionNode = null;
            XmlNode structureNode = null;
            XmlNode readOnlyNode = null;
            // The field name is the text of the node's first TextChild element.
            string fieldName = levelNode.SelectSingleNode("TextChild[1]", nsmgr).InnerText;

            // A name already recorded is not emitted again, but its child nodes are still visited
            // below.
            if (!levelFieldNames.Contains(fieldName))
            {
                levelFieldNames.Add(fieldName);
                levelFields.Add(level + "");
                levelFields.Add(fieldName);

                // Finds the field's definition by matching its name against a TextChild under
                // TerminologyFields.
                XmlNode definitionNode = TerminologyFieldsNode.SelectSingleNode("Node[TextChild=\"" + fieldName + "\"]", nsmgr);

                // A missing Description yields an empty string, so the record still has six slots.
                descriptionNode = definitionNode.SelectSingleNode("Description[1]", nsmgr);
                if (descriptionNode == null)
                    levelFields.Add("");
                else
                    levelFields.Add(descriptionNode.InnerText);
                structureNode = definitionNode.SelectSingleNode("Structure[1]", nsmgr);
                // The data type is the text of the Type child of the definition's first Structure
                // element.
                string dataType = structureNode.SelectSingleNode("Type[1]", nsmgr).InnerText;
                levelFields.Add(dataType);

                // check mandatory, multiply, restricted
                bool isRequired = levelNode.SelectSingleNode("Mandatory[1]", nsmgr).InnerText.Equals("1");
                // Mandatory and Multiply count as set only when their text equals "1". A missing
                // Readonly node counts as not read-only.
                bool isMultiple = levelNode.SelectSingleNode("Multiply[1]", nsmgr).InnerText.Equals("1");

                readOnlyNode = levelNode.SelectSingleNode("Readonly[1]", nsmgr);
                bool isReadOnly = (readOnlyNode != null) && readOnlyNode.InnerText.Equals("1");

                AttributeFlags aFlags = AttributeFlags.UNASSIGNED;
                if (isRequired)
                {
                    aFlags |= AttributeFlags.IS_REQUIRED;
                }
                if (isMultiple)
                {
                    aFlags |= AttributeFlags.IS_MULTIPLE;
                }
                if (isReadOnly)
                {
                    aFlags |= AttributeFlags.IS_READONLY;
                }

				// A required, read-only field gives 0x0006, written as "6"; a field with none of
				// the three gives "0".
				levelFields.Add((int) aFlags + "");

                if (dataType.Equals(FIELD_PICKLIST_TYPE))
                {
                    // Values are joined in document order with the separator only between them.
                    // One value has no separator, and no values give "".
                    string picklistValues = "";
                    XmlNodeList picklistValuesNodes = structureNode.SelectNodes("PicklistValue", nsmgr);
                    bool isFirst = true;
                    foreach (XmlNode pickValueNode in picklistValuesNodes)
                    {
                        if (isFirst)
                        {
                            isFirst = false;
                        }
                        else
                        {
                            picklistValues += ATTRIBUTE_VALUE_SEPARATOR;
                        }
                        picklistValues += pickValueNode.InnerText;
                    }
                    levelFields.Add(picklistValues);
                }
                else
                {
                    levelFields.Add("");
                }                                
            }

            // Check fields at next level
            foreach (XmlNode childNode in levelNode.SelectNodes("Node[NodeType=\"1\"]", nsmgr))
            {
                // Nested fields keep the parent's level number and share the same name list, so
                // duplicates deeper in the tree are also dropped.
                GetLevelFieldsForNode(childNode, TerminologyFieldsNode, level, nsmgr, levelFields, levelFieldNames);
            }
        }

        /// <summary>
        /// Maps one contract search parameter onto the core type. The cookie is built from the
        /// parameter's own PhysicalDatabaseName and the session id, the termbase is marked as not
        /// local, and TermbaseAPIName also receives the physical database name.
        /// </summary>
        private CoreTermbaseSearchParams ConvertTermbaseSearchParams(string sessionId, TermbaseSearchParams value)
        {
			return new CoreTermbaseSearchParams()
            {
                TermbaseName = value.TermbaseName,
				TermbaseCookie = GetTermbaseCookie(value.PhysicalDatabaseName, sessionId),
				SourceIndex = value.SourceIndex,
				SourceLocale = value.SourceLocale,
				TargetIndex = value.TargetIndex,
				TargetLocale = value.TargetLocale,
                IsLocalTermbase = false,
				StartingPosNext = value.StartingPosNext,
				StartingPosPrev = value.StartingPosPrev,
				TermbaseAPIName = value.PhysicalDatabaseName
            };
        }

        /// <summary>
        /// Produces one converted item per input, in the same order; an empty input gives an empty
        /// array.
        /// </summary>
        private CoreTermbaseSearchParams[] ConvertTermbaseSearchParams(string sessionId, TermbaseSearchParams[] values)
        {
            CoreTermbaseSearchParams[] converted = new CoreTermbaseSearchParams[values.Length];
            int i = 0;
            foreach (TermbaseSearchParams value in values)
            {
				converted[i++] = ConvertTermbaseSearchParams(sessionId, value);
            }
            return converted;
        }

        /// <summary>
        /// Converts only values[start] through values[start + size - 1], so start 3 and size 3
        /// convert indexes 3, 4 and 5. A range past the end of values throws
        /// IndexOutOfRangeException.
        /// </summary>
        private CoreTermbaseSearchParams[] ConvertTermbaseSearchParams(string sessionId, TermbaseSearchParams[] values, int start, int size)
        {
            CoreTermbaseSearchParams[] converted = new CoreTermbaseSearchParams[size];
            int i = 0;
            for (int j = start; j < start + size; j++)
            {
                converted[i++] = ConvertTermbaseSearchParams(sessionId, values[j]);
            }
            return converted;
        }

        /// <summary>
        /// This function tests to see if the exception generated is a fatal exception we need to take care
        /// of, and logs the exception for stack trace etc
        /// </summary>
        /// <param name="ex">Exception type</param>
        protected bool LogFatalException(Exception ex)
        {
            // Only SEHException counts as fatal and is logged at error level with the exception
            // attached, after which callers throw the wrapped exception. For any other exception
            // this returns false, and callers use throw;, which keeps the original stack trace.
            if (ex is System.Runtime.InteropServices.SEHException)
            {
                // We need to log it as a fatal exception
                log.Error("SEH Exception : " + ex.Message, ex);
                return true;
            }
            return false;
        }

        /// <summary>
        /// This method gets a safe exception based upon the generic exception object sent.
        /// </summary>
        /// <param name="ex">Generic Exception object</param>
        protected static InvalidOperationException GetSafeException(Exception ex)
        {
            // Keeps the original message and sets the original exception as InnerException.
            return new InvalidOperationException(ex.Message, ex);
        }

        // Style appears to be: termbaseName|*|userCookie|+|activeStatus
        private static string GetTermbaseCookie(string termbaseName, string userCookie)
        {
            // Callers pass the physical database name as termbaseName and the session id as
            // userCookie, so "DB1" and "s42" give "DB1|*|s42|+|2". The final part is 2 on every
            // call.
            int activeStatus = 2;
            StringBuilder termbaseCookieBuilder = new StringBuilder();
            termbaseCookieBuilder.Append(termbaseName);
            termbaseCookieBuilder.Append("|*|");
            termbaseCookieBuilder.Append(userCookie);
            termbaseCookieBuilder.Append("|+|");
            termbaseCookieBuilder.Append(activeStatus);
            return termbaseCookieBuilder.ToString();
        }
    }    
}
