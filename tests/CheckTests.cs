/*
 * Tests drive a Check against a local service process that one xUnit class fixture starts and
 * shares across the tests. The fixture launches python3 on evatr.py with argument "0" and takes
 * the script's first stdout line as the service URL. xUnit builds a fresh CheckTests for each
 * test, so each test gets its own Check pointed at that URL. The tests assert result codes,
 * messages, per-field letters, the print flag, a caller-supplied code table, culture-formatted
 * dates and the clearing of outputs after a failed call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Xunit;

namespace UID.Tests
{
    /// <summary>Runs stubs/evatr.py on a free loopback port while the tests run.</summary>
    public class Service : IDisposable
    {
        /// <summary>
        /// The process starts during field initialisation, which runs before the constructor reads
        /// from its redirected output.
        /// </summary>
        private readonly Process _Process = Process.Start(new ProcessStartInfo("python3")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "evatr.py"), "0" },
            RedirectStandardOutput = true,
        });

        public string Url { get; }

        /// <summary>
        /// ReadLine blocks until the script writes its first line, so no test runs before the
        /// service has printed its URL.
        /// </summary>
        public Service() { Url = _Process.StandardOutput.ReadLine(); }

        /// <summary>
        /// Waiting after Kill lets the process end before the fixture is dropped.
        /// </summary>
        public void Dispose() { _Process.Kill(); _Process.WaitForExit(); }
    }

    public class CheckTests : IClassFixture<Service>
    {
        private const string Own = "DE123456789";
        private readonly Check _Check;

        public CheckTests(Service service) { _Check = new Check { Url = service.Url }; }

        [Fact]
        public void SimpleRequest()
        {
            Assert.Equal(200, _Check.Response(Own, "ATU12345678", "", "", "", "", false));
            Assert.Equal("Die angefragte USt-IdNr. ist gültig.", _Check.Message);
            Assert.Equal("nein", _Check.Druck);

            Assert.Equal(211, _Check.Response(Own, "ATU-12345678", "", "", "", "", false));
            Assert.Equal("Die angefragte USt-IdNr. ist ungültig. Sie enthält unzulässige Zeichen.", _Check.Message);

            Assert.Equal(215, _Check.Response(Own, "", "", "", "", "", false));
            Assert.StartsWith("Ihre Anfrage enthält nicht alle notwendigen Angaben für eine einfache", _Check.Message);
        }

        [Fact]
        public void QualifiedRequestWithPrint()
        {
            // The four letters asserted below map, through ParameterMessage, to the four texts
            // checked in the ParameterMessage test.
            Assert.Equal(200, _Check.Response(Own, "DK12345678", " nordsee aps", "Odense", "", "Hafen 1", true));
            Assert.Equal("A", _Check.Erg_Name);
            Assert.Equal("B", _Check.Erg_Ort);
            Assert.Equal("C", _Check.Erg_PLZ);
            Assert.Equal("D", _Check.Erg_Str);
            Assert.Equal("ja", _Check.Druck);
        }

        [Fact]
        public void ParameterMessage()
        {
            Assert.Equal("stimmt überein", _Check.ParameterMessage("A"));
            Assert.Equal("stimmt nicht überein", _Check.ParameterMessage("B"));
            Assert.Equal("nicht angefragt", _Check.ParameterMessage("C"));
            Assert.Equal("vom EU-Mitgliedsstaat nicht mitgeteilt", _Check.ParameterMessage("D"));
            // Null, empty, two-letter and unknown inputs all map to an empty string.
            foreach (string input in new[] { null, "", "AB", "X" })
            {
                Assert.Equal(string.Empty, _Check.ParameterMessage(input));
            }
        }

        [Fact]
        public void CallersOwnErrorCodes()
        {
            // With this table, code 200 takes its text from the table, while code 201, which is
            // not in it, leaves Message empty.
            _Check.ErrorCodes = new Dictionary<int, string> { { 200, "gültig laut eigener Tabelle" } };
            Assert.Equal(200, _Check.Response(Own, "ATU12345678", "", "", "", "", false));
            Assert.Equal("gültig laut eigener Tabelle", _Check.Message);

            Assert.Equal(201, _Check.Response(Own, "ATU99999999", "", "", "", "", false));
            Assert.Equal(string.Empty, _Check.Message);
        }

        [Fact]
        public void ValidityDatesStandInMessage()
        {
            // The dates in the messages are expected as dd.MM.yyyy, which the de-DE culture
            // produces.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            Assert.Equal(203, _Check.Response(Own, "FR12345678901", "", "", "", "", false));
            Assert.Contains("erst ab dem 01.01.2099 gültig", _Check.Message);

            Assert.Equal(204, _Check.Response(Own, "NL123456789B01", "", "", "", "", false));
            Assert.Contains("von 01.01.2001 bis 31.12.2015 gültig", _Check.Message);
        }

        [Fact]
        public void FailedCallLeavesNoEarlierOutput()
        {
            Assert.Equal(200, _Check.Response(Own, "DK12345678", "Nordsee ApS", "Aarhus", "8000", "Hafen 1", true));
            Assert.Equal("D", _Check.Erg_Str);
            // Nothing is expected to answer on this loopback port, so the next call should throw.
            _Check.Url = "http://127.0.0.1:1/";
            Assert.ThrowsAny<Exception>(() => _Check.Response(Own, "DK12345678", "", "", "", "", true));
            // Concatenation treats null as empty, so this passes if every output is either empty
            // or null after the throw.
            Assert.Equal(string.Empty, _Check.Message + _Check.Erg_Name + _Check.Erg_Ort + _Check.Erg_PLZ + _Check.Erg_Str + _Check.Druck);
        }
    }
}
