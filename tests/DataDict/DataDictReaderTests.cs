using System;
using System.Collections;
using System.IO;
using System.Linq;
using OBTAVEL.DataDict;
using Xunit;

namespace Tests.DataDict
{
    // The data dictionary as the settings load it (PsvConfig.LoadDataDictionary): InitXml with the
    // highest region id of Regions.txt (Engine.GetRegionData) and an empty region map, then
    // LoadLanguages, from the shipped data folder 003_OBTAVELWeb/Data.
    [Collection("DataDict")]
    public class DataDictReaderTests
    {
        internal static readonly string Data = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "..", "..", "..", "..", "003_OBTAVELWeb", "Data"));

        internal static DataDictReader Load()
        {
            int maxRegion = File.ReadAllLines(Path.Combine(Data, "Regions.txt"))
                .Where(l => l.Trim() != "").Max(l => int.Parse(l.Split(',')[0]));
            DataDictReader dd = DataDictReader.GetDataDict();
            Assert.True(dd.InitXml(Path.Combine(Data, "DataDict.xml"), maxRegion, new Hashtable()));
            Assert.True(dd.LoadLanguages(Path.Combine(Data, "Languages.xml")));
            return dd;
        }

        [Fact]
        public void ShippedDictionaryGivesTextsMenuAndConditions()
        {
            DataDictReader dd = Load();

            Assert.Equal("en", dd.GetLanguage(11).ShortName);
            // the header's menu: key 843 lists the tabs; a tab has its page address in language 1
            // and the condition that shows it (1: logged on)
            Assert.Equal("Menu", dd.StringName(843, 11));
            KeyElement printers = dd.GetKey(843).alSubkeys.Single(k => k.iKey == 100);
            Assert.Equal("Printers", dd.StringName(100, 11));
            Assert.Equal("intro.aspx?menu=printers", dd.GetStringName(100, 1));
            Assert.Equal(1, printers.iCondition);
            ConditionElement enterprise = dd.GetCondition(266);
            Assert.Equal((int)DataDictReader.DDCondRelation.Enabled, enterprise.Relation);
            Assert.Equal("EE", enterprise.Value);
        }

        [Fact]
        public void LanguageWithoutTextFallsBackToEnglish()
        {
            DataDictReader dd = Load();

            // a language within the table (0..highest region id) with no texts of its own
            Assert.Null(dd.GetStringName(843, 12));
            Assert.Equal("Menu", dd.StringName(843, 12));
            Assert.Equal("Menu", dd.GetString(843, 12).Name);
        }

        // a condition written without its ID is skipped; the rest of the dictionary still loads
        [Fact]
        public void ConditionWithoutIdIsSkipped()
        {
            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllText(file, File.ReadAllText(Path.Combine(Data, "DataDict.xml"))
                    .Replace("<DataDict>", "<DataDict><Condition Name=\"Draft\" Relation=\"0\" Value=\"\" />"));
                DataDictReader dd = DataDictReader.GetDataDict();

                Assert.True(dd.InitXml(file, 13, new Hashtable()));
                Assert.Contains(dd.GetKey(843).alSubkeys, k => k.iKey == 100);
            }
            finally
            {
                File.Delete(file);
                Load();
            }
        }

        // Spanish, the highest region id of Regions.txt, has its language and takes a text (Translate's save)
        [Fact]
        public void HighestRegionIdIsALanguage()
        {
            DataDictReader dd = Load();

            Assert.Equal("es", dd.GetLanguage(13).ShortName);
            Assert.True(dd.SetString(843, 13, "Menú", ""));
            Assert.Equal("Menú", dd.StringName(843, 13));
        }
    }
}
