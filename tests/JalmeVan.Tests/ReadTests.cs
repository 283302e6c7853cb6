using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace JalmeVan.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another and gives them the same
    /// NvdbFixture, so the facade's process-wide settings stay fixed while these run.
    /// </summary>
    [Collection("Nvdb")]
    public class ReadTests
    {
        [Fact]
        public void GetVersjon_gives_the_catalogue_version()
        {
            Assert.Equal("2.41", NVDB_Integration.GetVersjon());
        }

        [Fact]
        public void GetVegObjektTyper_tidies_names_and_maps_categories()
        {
            List<RenviNixVegObjektType> typer = NVDB_Integration.GetVegObjektTyper();

            Assert.Equal(new[] { "SkiltPunkt", "RekkverkEndeAvslutning", "VegdekkeFastDekke" }, typer.Select(t => t.Navn));
            // The first type carries categories 1 and 2, and the second of them is mapped with its
            // name.
            Assert.Equal(new[] { 1, 2 }, typer[0].Kategorier.Select(k => k.id));
            Assert.Equal("Skilting", typer[0].Kategorier[1].Navn);
            // A type with no categories gives null, not an empty list, so callers must check
            // before iterating.
            Assert.Null(typer[2].Kategorier);
        }

        [Fact]
        public void GetKategorier_gives_every_category()
        {
            List<RenviNixKategori> kategorier = NVDB_Integration.GetKategorier();

            Assert.Equal(new[] { 1, 2, 3 }, kategorier.Select(k => k.id));
            Assert.Equal("Dekke og overbygning", kategorier[2].Beskrivelse);
        }

        [Fact]
        public void GetContractarea_gives_every_contract_area()
        {
            List<RenviNixKontraktsomrade> omrader = NVDB_Integration.GetContractarea();

            Assert.Equal(new[] { "DV_Nordvik", "DS_Sørdal" }, omrader.Select(o => o.Navn));
            Assert.Equal(9302, omrader[1].Nummer);
            Assert.Equal("Nye_kartdata", omrader[1].Type);
        }

        [Fact]
        public void GetEgenskapsTyper_puts_HREF_first_and_maps_values()
        {
            List<RenviNixEgenskapsType> egenskaper = NVDB_Integration.GetEgenskapsTyper(96, false, false);

            Assert.Equal(new[] { "HREF", "AnsiktssideRettetMot", "Høyde", "Tekst", "Lengde", "GeometriPunkt" }, egenskaper.Select(e => e.Navn));
            Assert.Equal(new[] { "TOPP" }, egenskaper[0].EnumVerdier.Select(v => v.Key));
            Assert.Equal(new[] { "7", "8" }, egenskaper[1].EnumVerdier.Select(v => v.Key));
            Assert.Equal("Mot", egenskaper[1].EnumVerdier[1].Verdi);
            // Høyde carries both limits, and the upper one keeps its fraction: 5000.5.
            Assert.Equal(100, egenskaper[2].Min);
            Assert.Equal(5000.5, egenskaper[2].Maks);
        }

        [Fact]
        public void GetEgenskapsTyper_flags_keep_mandatory_and_listed_properties()
        {
            // Tekst is optional but listed; Lengde is conditional but not listed; GeometriPunkt
            // counts as mandatory through its geometry type.
            Assert.Equal(new[] { "HREF", "AnsiktssideRettetMot", "Høyde", "Lengde", "GeometriPunkt" }, NVDB_Integration.GetEgenskapsTyper(96, true, false).Select(e => e.Navn));
            // With only the second flag, the unlisted Lengde drops out and the optional but listed
            // Tekst stays.
            Assert.Equal(new[] { "HREF", "AnsiktssideRettetMot", "Høyde", "Tekst", "GeometriPunkt" }, NVDB_Integration.GetEgenskapsTyper(96, false, true).Select(e => e.Navn));
            // With both flags, both Tekst and Lengde drop out.
            Assert.Equal(new[] { "HREF", "AnsiktssideRettetMot", "Høyde", "GeometriPunkt" }, NVDB_Integration.GetEgenskapsTyper(96, true, true).Select(e => e.Navn));
            // Type 5 has only HREF and FotAvRekkverk (see the next test), and both drop out under
            // both flags. HREF is therefore not kept regardless of the flags.
            Assert.Empty(NVDB_Integration.GetEgenskapsTyper(5, true, true));
        }

        [Fact]
        public void GetEgenskapsTyper_HREF_values_follow_the_height_reference()
        {
            List<RenviNixEgenskapsType> fot = NVDB_Integration.GetEgenskapsTyper(5, false, false);
            List<RenviNixEgenskapsType> begge = NVDB_Integration.GetEgenskapsTyper(241, false, false);

            // HREF's allowed values change with the type: type 5 gives only FOT and type 241 gives
            // all three. Type 96 above gives only TOPP.
            Assert.Equal(new[] { "HREF", "FotAvRekkverk" }, fot.Select(e => e.Navn));
            Assert.Equal(new[] { "FOT" }, fot[0].EnumVerdier.Select(v => v.Key));
            Assert.Equal(new[] { "TOPP", "FOT", "UKJENT" }, begge[0].EnumVerdier.Select(v => v.Key));
            Assert.Equal("Tykkelse", begge[1].Navn);
        }

        [Fact]
        public void GetEgenskapsTyper_parses_Min_and_Maks()
        {
            // Properties are picked by their id rather than by position, so the check does not
            // depend on the HREF-first order.
            RenviNixEgenskapsType lengde = NVDB_Integration.GetEgenskapsTyper(96, false, false).Single(e => e.ObjektID == 1894);
            RenviNixEgenskapsType fot = NVDB_Integration.GetEgenskapsTyper(5, false, false).Single(e => e.ObjektID == 3190);

            // The expected limits here are the float extremes, while type 5's property 3190 has a
            // real lower limit of 1000.
            Assert.Equal(float.MinValue, lengde.Min);
            Assert.Equal(float.MaxValue, lengde.Maks);
            Assert.Equal(1000, fot.Min);
        }

        [Fact]
        public void GetEgenskapsTyper_of_an_unknown_type_throws_not_found()
        {
            var e = Assert.Throws<NVDBApi.NvdbNotFoundException>(() => NVDB_Integration.GetEgenskapsTyper(77, false, false));
            Assert.Equal("Vegobjekttype 77 finnes ikke", e.Message);
        }

        [Fact]
        public void GetRoadNetwork_of_a_box_gathers_every_page()
        {
            // Three links in the box mean two requests at two per page: the first returns 1001_1
            // and 1001_2 with a next start of 2, and the second returns 2002_1.
            List<RenviNixVeglenke> lenker = NVDB_Integration.GetRoadNetwork(59.8, 60.0, 10.0, 10.5);

            Assert.Equal(new[] { "1001_1", "1001_2", "2002_1" }, lenker.Select(l => l.veglenkeid));
            Assert.Equal("LINESTRING Z (10.10 59.90 12.0, 10.12 59.91 13.5)", lenker[0].geometri_wkt);
            Assert.Equal(1.5, lenker[0].geometri_kvalitet_noyaktighet);
            Assert.Equal("MED", lenker[0].retning);
            Assert.Equal("VEGTRASE", lenker[0].topologiniva);
            Assert.Equal(120.5, lenker[0].strekningslengde);
        }

        [Fact]
        public void GetRoadNetwork_of_a_contract_area_gathers_every_page()
        {
            Assert.Equal(new[] { "2002_1", "3003_1", "3003_2" }, NVDB_Integration.GetRoadNetwork("DS_Sørdal").Select(l => l.veglenkeid));
        }

        [Fact]
        public void GetRoadNetwork_with_min_above_max_throws()
        {
            // Swapping the first two arguments makes the lower bound larger than the upper one,
            // and the call is expected to fail with the library's exception.
            Assert.Throws<NVDBApi.NvdbException>(() => NVDB_Integration.GetRoadNetwork(60.0, 59.8, 10.0, 10.5));
        }

        [Fact]
        public void GetRoadObjects_of_a_box_gathers_every_page()
        {
            List<RenviNixVegObjekt> objekter = NVDB_Integration.GetRoadObjects(96, 59.8, 60.0, 10.0, 10.5);

            // Three objects of type 96 in the box span two pages, as with the links.
            Assert.Equal(new[] { 80001, 80002, 80003 }, objekter.Select(o => o.ObjektID));
            Assert.Equal("POINT Z (10.40 59.99 44.0)", objekter[2].geometri_wkt);
            Assert.Equal("2024-12-31", objekter[2].Sluttdato);
            Assert.Equal("Sentrum", objekter[2].Egenskaper[0].Verdi);
        }

        [Fact]
        public void GetRoadObjects_of_a_contract_area_gathers_every_page()
        {
            List<RenviNixVegObjekt> objekter = NVDB_Integration.GetRoadObjects(96, "DV_Nordvik");

            Assert.Equal(new[] { 80001, 80002, 80003 }, objekter.Select(o => o.ObjektID));
            // Road objects carry the type name with its space, while GetVegObjektTyper gives the
            // tidied SkiltPunkt.
            Assert.All(objekter, o => Assert.Equal("Skilt punkt", o.TypeNavn));
        }
    }
}
