/*
 * Checks the content calls of the service against the Medicine termbase: reading a concept as XML,
 * fetching a multimedia object, listing catalogue objects, reading field definitions and running
 * an export job. xUnit builds the class anew for each test, so the constructor opens a fresh
 * session connected to Medicine every time.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace Garletor.MultiTerm.Server.WebServices.Tests
{
    [Collection("Service")]
    public class TermbaseContentTests
    {
        /// <summary>
        /// Content calls take the physical database name that connecting to "Medicine" yields, not
        /// the display name.
        /// </summary>
        private const string Medicine = "MEDICINE_DB";
        private readonly IMultiTermIntegrationService client;
        private readonly string sessionId;

        public TermbaseContentTests(ServiceFixture service)
        {
            client = service.Client;
            sessionId = service.Connect("Medicine");
        }

        [Fact]
        public void GetConceptGivesTheEntryAsMultiTermXmlAndFaultsForAnUnknownId()
        {
            XElement entry = XElement.Parse(client.GetConcept(sessionId, Medicine, 1, 1, false, 0, true));

            Assert.Equal(1, (int)entry.Element("concept"));
            Assert.Equal("Cardiology", entry.Descendants("descrip").First(d => (string)d.Attribute("type") == "Subject").Value);
            Assert.Equal(new[] { "heart", "Herz" }, entry.Descendants("term").Select(t => t.Value));
            // An unknown concept id faults rather than returning null.
            Assert.Throws<FaultException<ExceptionDetail>>(() => client.GetConcept(sessionId, Medicine, 99, 1, false, 0, true));
        }

        [Fact]
        public void GetBLOBGivesTheMultimediaObjectAndItsPtag()
        {
            string ptag;
            byte[] content = Convert.FromBase64String(client.GetBLOB(sessionId, Medicine, 1, out ptag));

            Assert.Equal("image/png", ptag);
            // Bytes 1 to 3 of a PNG file read "PNG" in ASCII; byte 0 is not ASCII text, so it is
            // skipped.
            Assert.Equal("PNG", System.Text.Encoding.ASCII.GetString(content, 1, 3));
            Assert.Throws<FaultException<ExceptionDetail>>(() => client.GetBLOB(sessionId, Medicine, 2, out ptag));
        }

        [Fact]
        public void CatalogueCallsListObjectsOfATypeAndGiveAnObjectsXml()
        {
            XElement brief = XElement.Parse(client.GetCatalogXmlRepresentationForType(sessionId, Medicine, 5, 1, false));
            XElement described = XElement.Parse(client.GetCatalogXmlRepresentationForType(sessionId, Medicine, 5, 1, true));
            XElement filter = XElement.Parse(client.GetObjectXMLRepresentation(sessionId, Medicine, 1, 10));

            // With the last argument false there is no description attribute, so the cast yields
            // null and the concatenation leaves the third part empty, hence the trailing colon.
            Assert.Equal("10:Anatomy entries:", string.Join(";", brief.Elements().Select(o => o.Attribute("id").Value + ":" + o.Attribute("name").Value + ":" + (string)o.Attribute("description"))));
            Assert.Equal("Entries of the subject Anatomy", described.Element("object").Attribute("description").Value);
            Assert.Equal("Anatomy", (string)filter.Element("Value"));
            Assert.Throws<FaultException<ExceptionDetail>>(() => client.GetObjectXMLRepresentation(sessionId, Medicine, 1, 77));
        }

        [Fact]
        public void GetAllTermbaseFieldsListsEachFieldWithLevelDescriptionTypeFlagsAndPicklist()
        {
            string[] fields = client.GetAllTermbaseFields(sessionId, Medicine, 1);

            // Each field takes six strings in a row: level, name, description, data type, a
            // number, and picklist values joined by '|', empty for text fields.
            Assert.Equal(new[]
            {
                "0", "Subject", "Subject area of the entry", "Picklist", "4", "Anatomy|Cardiology|Pharmacology",
                "0", "Note", "", "Text", "2048", "",
                "0", "Source", "Where the note comes from", "Text", "2", "",
                "1", "Part of speech", "", "Picklist", "0", "noun|verb",
                "2", "Definition", "Meaning in the index language", "Text", "0", "",
            }, fields);
        }

        [Fact]
        public void ExportJobWritesTheEntriesToItsOutputFileAndCanBeAborted()
        {
            string jobId = client.JobCreate(sessionId, Medicine, 1, 0, 1, "");
            // Polls at most 100 times with 50 ms sleeps, about five seconds, and stops once the
            // status leaves Running.
            for (int wait = 0; wait < 100 && client.JobGetStatus(sessionId, jobId) == "Running"; wait++)
            {
                Thread.Sleep(50);
            }

            string output = client.JobGetOutputFilePathforExport(sessionId, jobId);
            Assert.Equal("Completed", client.JobGetStatus(sessionId, jobId));
            Assert.Equal(client.JobsGetFolderLocation(sessionId), Path.GetDirectoryName(output));
            Assert.Equal(9, XElement.Load(output).Elements("conceptGrp").Count());

            // The job can still be aborted after it has completed, and its status then changes to
            // Aborted.
            client.JobAbort(sessionId, jobId);

            Assert.Equal("Aborted", client.JobGetStatus(sessionId, jobId));
            // The same call with 2 in the third position faults, as does a status query for an
            // unknown job id.
            Assert.Throws<FaultException<ExceptionDetail>>(() => client.JobCreate(sessionId, Medicine, 2, 0, 1, ""));
            Assert.Throws<FaultException<ExceptionDetail>>(() => client.JobGetStatus(sessionId, "unknown"));
        }
    }
}
