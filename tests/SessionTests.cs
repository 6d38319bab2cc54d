/*
 * Exercises the session life cycle of the service through the shared WCF client. The tests cover
 * logging in and out, listing and checking termbases, connecting to one by name, and querying it
 * by the physical database name that the connect call returns. Each test opens its own session, so
 * no session state carries over between tests.
 */
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using Xunit;

namespace Garletor.MultiTerm.Server.WebServices.Tests
{
    /// <summary>
    /// Every class in the "Service" collection shares one hosted service and client, and xUnit runs
    /// those classes one after another.
    /// </summary>
    [Collection("Service")]
    public class SessionTests
    {
        private readonly IMultiTermIntegrationService client;
        private readonly ServiceFixture service;

        public SessionTests(ServiceFixture service)
        {
            this.service = service;
            client = service.Client;
        }

        [Fact]
        public void LogInRunsAsConfiguredUserAndLogOutEndsTheSession()
        {
            string sessionId = client.LogIn();

            Assert.False(string.IsNullOrEmpty(sessionId));
            Assert.True(client.LogOut(sessionId));
            // A session ends once: a repeated LogOut on the same id returns false.
            Assert.False(client.LogOut(sessionId));
        }

        [Fact]
        public void GetTermbasesListsTheTermbaseFilesAndTermbaseExistsKnowsThem()
        {
            string sessionId = client.LogIn();

            XElement termbases = XElement.Parse(client.GetTermbases(sessionId));

            // The casts give null for a missing element, so a malformed termbase entry fails the
            // match instead of throwing.
            Assert.Contains(termbases.Elements("termbase"), t => (string)t.Element("name") == "Medicine" && (string)t.Element("description") == "Medical terms, English and German");
            Assert.True(client.TermbaseExists(sessionId, "Technology"));
            Assert.False(client.TermbaseExists(sessionId, "Unknown"));
        }

        [Fact]
        public void ConnectToTermbaseGivesItsDatabaseAndUserIdAndDisconnectEndsIt()
        {
            string sessionId = client.LogIn();

            TermbaseConnectionInfo connection = client.ConnectToTermbase(sessionId, "Medicine");

            Assert.Equal("MEDICINE_DB", connection.PhysicalDatabaseName);
            Assert.Equal(1, connection.TermbaseUserId);
            // Lookup failures give null here, for an unknown termbase name and, next line, an
            // unknown session id.
            Assert.Null(client.ConnectToTermbase(sessionId, "Unknown"));
            Assert.Null(client.ConnectToTermbase("no-session", "Medicine"));
            Assert.Equal(9, client.GetTermbaseConceptCount(sessionId, "MEDICINE_DB"));

            client.DisconnectFromTermbase(sessionId, "MEDICINE_DB");

            // After disconnecting, the same count call faults, so only a connected database name
            // is usable.
            Assert.Throws<FaultException<ExceptionDetail>>(() => client.GetTermbaseConceptCount(sessionId, "MEDICINE_DB"));
        }

        [Fact]
        public void ConceptCountLanguagesAndStatisticsAreComputedFromTheTermbaseFile()
        {
            string sessionId = service.Connect("Technology");

            Assert.Equal(5, client.GetTermbaseConceptCount(sessionId, "TECHNOLOGY_DB"));
            XElement languages = XElement.Parse(client.GetTermbaseLanguages(sessionId, "TECHNOLOGY_DB"));
            Assert.Equal(new[] { "English=en-US", "German=de-DE" }, languages.Elements("index").Select(i => i.Attribute("name").Value + "=" + i.Attribute("locale").Value));
            XElement statistics = XElement.Parse(client.GetTermbaseStatistics(sessionId, "TECHNOLOGY_DB"));
            Assert.Equal(5, (int)statistics.Element("entries"));
            // Counts follow the index order above: 6 English terms across 5 entries means at least
            // one entry holds two.
            Assert.Equal(new[] { 6, 5 }, statistics.Elements("index").Select(i => (int)i.Attribute("terms")));
        }
    }
}
