/*
 * Checks how Security builds each list of allowed radio controls as one comma-joined string. A
 * setting row that is present and not blank replaces the radio's own list, and a radio with a CW
 * key adds its CW controls to the result.
 */
using System.IO;
using Xunit;

namespace RCFserver.Tests
{
    public class SecurityTests
    {
        private Station station = new Station();

        [Fact]
        public void AllowedListsComeFromTheSettingElseTheRadio()
        {
            // With no settings rows, each list is the radio's own.
            Assert.Equal("TX,VOX,ATU Tune,NB", Security.GetAllowedButtons(station.Db, station.Radio));
            Assert.Equal("Mode,Filter", Security.GetAllowedDropdowns(station.Db, station.Radio));
            Assert.Equal("Power,AF Gain", Security.GetAllowedSliders(station.Db, station.Radio));
            Assert.Equal("DTMF,Voice 1", Security.GetAllowedMessages(station.Db, station.Radio));
            Assert.Equal("Locked", Security.GetAllowedStatuses(station.Db, station.Radio));

            // A blank value falls back to the radio's list, while 'None at all' gives an empty
            // one.
            station.Sql("INSERT INTO settings VALUES ('allowed_buttons', 'NB'), ('allowed_dropdowns', ' '), ('allowed_statuses', 'None at all')");
            Assert.Equal("NB", Security.GetAllowedButtons(station.Db, station.Radio));
            Assert.Equal("Mode,Filter", Security.GetAllowedDropdowns(station.Db, station.Radio));
            Assert.Equal("", Security.GetAllowedStatuses(station.Db, station.Radio));
        }

        [Fact]
        public void ACwKeyAddsItsControlsOnce()
        {
            string file = Path.GetTempFileName();
            // The temporary file is the radio's configuration, with a CW key and one control of
            // each kind.
            File.WriteAllText(file, "driver=keyed\ncwkey=keyer\ndropdown:Mode=CW\nslider:CW Speed=20\nmessage:CW=\n");
            RCF.Radio radio = new RCF.Radio(file);

            // The key adds CW Method and CW Weight, but not a second CW Speed.
            Assert.Equal("Mode,CW Method", Security.GetAllowedDropdowns(station.Db, radio));
            Assert.Equal("CW Speed,CW Weight", Security.GetAllowedSliders(station.Db, radio));
            Assert.Equal("CW", Security.GetAllowedMessages(station.Db, radio));

            station.Sql("INSERT INTO settings VALUES ('allowed_dropdowns', 'none'), ('allowed_sliders', 'Power,')");
            // 'none' empties the dropdowns before CW Method is added with its comma, which gives
            // ',CW Method'. After the trailing comma of 'Power,', the CW Speed and CW Weight
            // entries follow directly.
            Assert.Equal(",CW Method", Security.GetAllowedDropdowns(station.Db, radio));
            Assert.Equal("Power,CW Speed,CW Weight", Security.GetAllowedSliders(station.Db, radio));
            // The stand-in radio has no CW key.
            Assert.Equal("", Security.GetAllowedDropdowns(station.Db, station.Radio));
        }
    }
}
