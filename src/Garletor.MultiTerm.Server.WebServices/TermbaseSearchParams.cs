/*
 * Settings for one termbase, passed as arrays to the lookup and hit-check operations: the termbase
 * name, its source and target indexes and locales, its physical database name, and separate
 * SearchPosStruct starting positions for next and previous.
 */
using Garletor.MultiTerm.Core.Common.Search;

namespace Garletor.MultiTerm.Server.WebServices
{
    public class TermbaseSearchParams
    {
        public string TermbaseName { get; set; }
        public string SourceIndex { get; set; }
        public string SourceLocale { get; set; }
        public string TargetIndex { get; set; }
        public string TargetLocale { get; set; }
        public string PhysicalDatabaseName { get; set; }
        public SearchPosStruct StartingPosNext { get; set; }
        public SearchPosStruct StartingPosPrev { get; set; }
    }
}
