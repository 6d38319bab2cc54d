/*
 * xUnit tests of the integration service's search operations, run through the client that
 * ServiceFixture provides, with a session connected to both the Medicine and Technology termbases.
 * xUnit builds a new instance for each test, so each test gets its own session id from Connect.
 * Helpers build the parameters and turn returned entry XML into sorted concept ids, so assertions
 * compare sets of entries rather than hit order. The paging tests feed the SearchInfo positions of
 * one call into the next call.
 */
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using Garletor.MultiTerm.Core.Common.Search;
using Xunit;

namespace Garletor.MultiTerm.Server.WebServices.Tests
{
    [Collection("Service")]
    public class SearchTests
    {
        /// <summary>
        /// Physical database name, sent as the termbase argument of every service call.
        /// </summary>
        private const string Medicine = "MEDICINE_DB";
        /// <summary>
        /// Filter id passed to the lookups and to ActivateTermbaseFilter; with it, "heart" finds
        /// only entry 9.
        /// </summary>
        private const int AnatomyFilter = 10;
        private readonly IMultiTermIntegrationService client;
        private readonly string sessionId;

        public SearchTests(ServiceFixture service)
        {
            client = service.Client;
            sessionId = service.Connect("Medicine", "Technology");
        }

        /// <summary>
        /// Unset positions default to Position 0; the paging calls pass positions that an earlier
        /// call returned.
        /// </summary>
        private static TermbaseSearchParams Termbase(string name, string database, string source, string target, SearchPosStruct next = default(SearchPosStruct), SearchPosStruct prev = default(SearchPosStruct))
        {
            return new TermbaseSearchParams { TermbaseName = name, PhysicalDatabaseName = database, SourceIndex = source, TargetIndex = target, StartingPosNext = next, StartingPosPrev = prev };
        }

        private static readonly TermbaseSearchParams MedicineEnglish = Termbase("Medicine", Medicine, "English", "German");
        private static readonly TermbaseSearchParams MedicineGerman = Termbase("Medicine", Medicine, "German", "English");
        private static readonly TermbaseSearchParams TechnologyEnglish = Termbase("Technology", "TECHNOLOGY_DB", "English", "German");

        /// <summary>
        /// MaxHits defaults to 10; the paging calls pass 2 to get pages of two.
        /// </summary>
        private static MultiTermSearchParams Search(string searchExpr, int maxHits = 10, bool targetRequired = false)
        {
            return new MultiTermSearchParams { SearchExpr = searchExpr, MaxHits = maxHits, TargetRequired = targetRequired };
        }

        /// <summary>
        /// Each string must be an entry's XML with a concept element, or XElement.Parse or the cast
        /// throws; sorting hides hit order.
        /// </summary>
        private static int[] Ids(string[] entries)
        {
            return entries.Select(entry => (int)XElement.Parse(entry).Element("concept")).OrderBy(id => id).ToArray();
        }

        /// <summary>
        /// Fixes the remaining LookupConcepts arguments; the tests pass direction 0 for a first
        /// search, 2 to page on from StartingPosNext and 1 to page back from StartingPosPrev.
        /// </summary>
        private string[] Lookup(int filterId, TermbaseSearchParams[] termbases, MultiTermSearchParams search, int minScore, int direction, out SearchInfo[] searchInfo)
        {
            return client.LookupConcepts(sessionId, Medicine, 1, 0, filterId, termbases, search, minScore, direction, out searchInfo);
        }

        [Fact]
        public void LookupConceptsFindsFuzzyHitsPagesFromTheirPositionsAndDropsLowScores()
        {
            SearchInfo[] info;
            // A filter id of -1 gives the unfiltered hits: entries 1, 2 and 9, with one SearchInfo
            // for Medicine.
            Assert.Equal(new[] { 1, 2, 9 }, Ids(Lookup(-1, new[] { MedicineEnglish }, Search("heart"), 0, 0, out info)));
            Assert.Equal("Medicine", info.Single().TermbaseName);

            SearchInfo[] page;
            // Carries both positions of the first search, so it can page either way.
            TermbaseSearchParams browse = Termbase("Medicine", Medicine, "English", "German", info[0].StartingPosNext, info[0].StartingPosPrev);
            // Two hits on from StartingPosNext: entries 2 and 7.
            Assert.Equal(new[] { 2, 7 }, Ids(Lookup(-1, new[] { browse }, Search("heart", 2), 0, 2, out page)));
            // The page after that, from the StartingPosNext just returned, gives entries 5 and 6.
            Assert.Equal(new[] { 5, 6 }, Ids(Lookup(-1, new[] { Termbase("Medicine", Medicine, "English", "German", page[0].StartingPosNext) }, Search("heart", 2), 0, 2, out page)));
            // Paging back from the first search's StartingPosPrev gives entries 4 and 8.
            Assert.Equal(new[] { 4, 8 }, Ids(Lookup(-1, new[] { browse }, Search("heart", 2), 0, 1, out page)));
            // Paging back again from that page's StartingPosPrev finds nothing.
            Assert.Empty(Lookup(-1, new[] { Termbase("Medicine", Medicine, "English", "German", prev: page[0].StartingPosPrev) }, Search("heart", 2), 0, 1, out page));

            // A minimum score of 60 keeps only entry 1 of the three.
            Assert.Equal(new[] { 1 }, Ids(Lookup(-1, new[] { MedicineEnglish }, Search("heart"), 60, 0, out info)));
        }

        [Fact]
        public void LookupConceptsWithAFilterKeepsItsEntriesOverOneAndTwoTermbasesAndEndsIt()
        {
            SearchInfo[] info;
            Assert.Equal(new[] { 9 }, Ids(Lookup(AnatomyFilter, new[] { MedicineEnglish }, Search("heart"), 0, 0, out info)));
            // Technology adds no entry under the filter, yet info holds one SearchInfo per
            // termbase, in the order given.
            Assert.Equal(new[] { 9 }, Ids(Lookup(AnatomyFilter, new[] { MedicineEnglish, TechnologyEnglish }, Search("heart"), 0, 0, out info)));
            Assert.Equal(new[] { "Medicine", "Technology" }, info.Select(i => i.TermbaseName));

            // A filter passed to one lookup does not carry over: -1 gives all three entries again.
            Assert.Equal(new[] { 1, 2, 9 }, Ids(Lookup(-1, new[] { MedicineEnglish }, Search("heart"), 0, 0, out info)));
        }

        [Fact]
        public void LookupConceptsAndTermsGivesEachHitAndAnEmptyEntryForASecondHitOnAnEntry()
        {
            SearchInfo[] info;
            // Results come flat, four strings a hit: entry id, entry XML, term and score.
            string[] results = client.LookupConceptsAndTerms(sessionId, Medicine, 1, 0, -1, new[] { MedicineEnglish }, Search("heart rate"), 0, out info);
            // Cuts the flat array into groups of four; integer division drops any trailing
            // strings.
            string[][] hits = Enumerable.Range(0, results.Length / 4).Select(i => results.Skip(4 * i).Take(4).ToArray()).ToArray();

            // The first hit is the exact term of entry 2 and scores 100.
            Assert.Equal(new[] { "2", "heart rate", "100" }, new[] { hits[0][0], hits[0][2], hits[0][3] });
            Assert.Equal(2, (int)XElement.Parse(hits[0][1]).Element("concept"));
            // A second hit on entry 2, "pulse rate", comes with an empty entry string and a score
            // under 100.
            Assert.Contains(hits, hit => hit[0] == "2" && hit[1] == "" && hit[2] == "pulse rate" && int.Parse(hit[3]) < 100);
        }

        [Fact]
        public void LookupConceptsForBatchReturnsEachEntryOnce()
        {
            string[] results = client.LookupConceptsForBatch(sessionId, Medicine, 1, 0, -1, new[] { MedicineEnglish }, new[] { Search("heart"), Search("heart rate") }, 0);

            // Even places hold ids in result order; entry 2, found by both expressions, appears
            // once.
            Assert.Equal(new[] { "1", "2", "9", "3" }, results.Where((value, i) => i % 2 == 0));
            Assert.Equal(new[] { 1, 2, 3, 9 }, Ids(results.Where((value, i) => i % 2 == 1).ToArray()));
        }

        [Fact]
        public void LookupConceptsForLettersSearchesEachExpressionInEachTermbaseAndPagesOn()
        {
            SearchInfo[] info;
            string[] results = client.LookupConceptsForLetters(sessionId, Medicine, 1, 0, -1, new[] { MedicineEnglish, MedicineGerman }, new[] { Search("heart"), Search("Herz") }, 0, 0, out info);

            Assert.Equal(new[] { 1, 2, 9 }, Ids(results));
            // One SearchInfo for each pair of termbase parameter and expression.
            Assert.Equal(4, info.Length);

            // Takes info[0] as the English index's position and info[3] as the German one's.
            TermbaseSearchParams[] next = { Termbase("Medicine", Medicine, "English", "German", info[0].StartingPosNext), Termbase("Medicine", Medicine, "German", "English", info[3].StartingPosNext) };
            results = client.LookupConceptsForLetters(sessionId, Medicine, 1, 0, -1, next, new[] { Search("heart", 2), Search("Herz", 2) }, 0, 2, out info);

            // Paging on with two hits a search gives entries 2, 5 and 7, and two SearchInfo
            // entries rather than four.
            Assert.Equal(new[] { 2, 5, 7 }, Ids(results));
            Assert.Equal(2, info.Length);
        }

        [Fact]
        public void HitsFoundForBatchAnswersEachExpressionHonouringMinScoreAndTargetRequired()
        {
            TermbaseSearchParams[] termbases = { MedicineEnglish, TechnologyEnglish };
            // One answer per expression, in order; "stethoscope" must also have a target term.
            MultiTermSearchParams[] searches = { Search("heart"), Search("hearts"), Search("stethoscope", targetRequired: true), Search("keyboard"), Search("xylophone") };

            // At 90, "hearts", "stethoscope" with its target requirement, and "xylophone" answer
            // false.
            Assert.Equal(new[] { true, false, false, true, false }, client.HitsFoundForBatch(sessionId, Medicine, 1, 0, -1, termbases, searches, 90));
            // Lowering the minimum to 0 lets the near miss "hearts" count.
            Assert.Equal(new[] { true, true, false, true, false }, client.HitsFoundForBatch(sessionId, Medicine, 1, 0, -1, termbases, searches, 0));
            // With the filter every expression answers false, "keyboard" included.
            Assert.Equal(new[] { false, false, false, false, false }, client.HitsFoundForBatch(sessionId, Medicine, 1, 0, AnatomyFilter, termbases, searches, 90));
        }

        [Fact]
        public void HitsFoundForLettersForBatchAnswersEachGroupOfExpressions()
        {
            // Each inner array is one group of expressions, and each group gets one answer.
            bool[] found = client.HitsFoundForLettersForBatch(sessionId, Medicine, -1, new[] { MedicineEnglish }, new[] { new[] { Search("xyz"), Search("vein") }, new[] { Search("qqq"), Search("zzz") } });

            Assert.Equal(new[] { true, false }, found);
        }

        [Fact]
        public void ActivateTermbaseFilterRestrictsLaterLookupsAndRefusesAnUnknownFilter()
        {
            client.ActivateTermbaseFilter(sessionId, Medicine, AnatomyFilter);

            SearchInfo[] info;
            // A later lookup passing -1 still gets only entry 9, unlike a filter passed per call.
            Assert.Equal(new[] { 9 }, Ids(Lookup(-1, new[] { MedicineEnglish }, Search("heart"), 0, 0, out info)));
            // A server exception reaches the client as FaultException<ExceptionDetail>, the WCF
            // form when exception details go into faults; ids 77 and 3 are both refused.
            Assert.Throws<FaultException<ExceptionDetail>>(() => client.ActivateTermbaseFilter(sessionId, Medicine, 77));
            Assert.Throws<FaultException<ExceptionDetail>>(() => client.ActivateTermbaseFilter(sessionId, Medicine, 3));
        }
    }
}
