using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace JalmeVan.Tests
{
    /// <summary>
    /// The facade holds one pending feature list for the process, so each test clears it first.
    /// The stand-in keeps what is sent for its whole life, so tests look up their own features
    /// by tag or take the last ones kept.
    /// </summary>
    [Collection("Nvdb")]
    public class WriteTests
    {
        private readonly NvdbFixture nvdb;

        /// <summary>
        /// xUnit supplies the one fixture shared by the Nvdb collection, which already holds a
        /// valid token.
        /// </summary>
        public WriteTests(NvdbFixture nvdb)
        {
            this.nvdb = nvdb;
            NVDB_Integration.ClearFeatures();
        }

        private static RenviNixFeature Feature(int typeId, GeoType geometryType, string tag, params Geopunkt[] punkter)
        {
            return new RenviNixFeature { TypeID = typeId, GeometryType = geometryType, Tag = tag, Geopunkter = punkter.ToList(), Attributter = new List<Attributt>() };
        }

        /// <summary>
        /// LineIndex chooses the line or ring a point belongs to; the default of 0 puts every point
        /// in the first one.
        /// </summary>
        private static Geopunkt Punkt(double x, double y, int lineIndex = 0)
        {
            return new Geopunkt { X = x, Y = y, LineIndex = lineIndex };
        }

        private JsonNode KeptByTag(string contractId, string tag)
        {
            return nvdb.Kept(contractId).Last(f => f["tag"]?.ToString() == tag);
        }

        /// <summary>
        /// The two features of type 96 and the polygon of type 5 go out in one NewFeatures call.
        /// The result is taken before the list is cleared, so the pending list is empty when the
        /// helper returns. The polygon repeats its first point to close the ring.
        /// </summary>
        private static List<RenviNixFeature> SubmitPointLineAndPolygon(string contractId, string tag)
        {
            NVDB_Integration.StoreFeature(Feature(96, GeoType.geoPOINT, tag + "-punkt", Punkt(1, 2)));
            NVDB_Integration.StoreFeature(Feature(96, GeoType.geoLINE, tag + "-linje", Punkt(1, 2), Punkt(3, 4)));
            NVDB_Integration.StoreFeature(Feature(5, GeoType.geoPOLYGON, tag + "-flate", Punkt(0, 0), Punkt(4, 0), Punkt(4, 4), Punkt(0, 0)));
            List<RenviNixFeature> sendt = NVDB_Integration.NewFeatures(contractId);
            NVDB_Integration.ClearFeatures();
            return sendt;
        }

        [Fact]
        public void Sign_in_gives_the_token_that_write_calls_need()
        {
            try
            {
                // Clearing the token makes write calls fail as unauthorized until a new token is
                // set.
                NVDB_Integration.SetUsrToken(null);
                Assert.Throws<UnauthorizedAccessException>(() => NVDB_Integration.GetObjectList("K1"));

                string token = new NVDBApi(RenviNixSettings.WriteUrl, false).GetToken("bruker", "passord").data.tokenId;
                NVDB_Integration.SetUsrToken(token);
                Assert.Equal(3, NVDB_Integration.GetObjectList("K1").Count);
            }
            finally
            {
                // Restores the fixture's token even if an assertion fails, since later tests share
                // the facade's token.
                NVDB_Integration.SetUsrToken(nvdb.Token);
            }
        }

        [Fact]
        public void GetObjectList_names_each_type_from_the_catalogue()
        {
            List<RenviNixFeatureType> typer = NVDB_Integration.GetObjectList("K1");

            Assert.Equal(new[] { 96, 5, 999 }, typer.Select(t => t.id));
            // Type 999 is on K1's object list but not in the catalogue, so it keeps its id and
            // gets a null name.
            Assert.Equal(new[] { "SkiltPunkt", "RekkverkEndeAvslutning", null }, typer.Select(t => t.Name));
        }

        [Fact]
        public void NewFeatures_pairs_each_tag_with_its_id_in_order()
        {
            List<RenviNixFeature> sendt = SubmitPointLineAndPolygon("K1", "ny");

            Assert.Equal(new[] { "ny-punkt", "ny-linje", "ny-flate" }, sendt.Select(f => f.Tag));
            Assert.Equal(sendt.Select(f => f.DatafangstId), sendt.Select(f => KeptByTag("K1", f.Tag)["datafangstId"].ToString()));
            // The helper cleared the pending list, so sending again gives null rather than an
            // empty list.
            Assert.Null(NVDB_Integration.NewFeatures("K1"));
        }

        [Fact]
        public void GetFeatures_gives_the_geometry_type_of_each_feature()
        {
            SubmitPointLineAndPolygon("K1", "hent");
            List<RenviNixFeature> features = NVDB_Integration.GetFeatures("K1", null);

            Assert.Equal(new[] { GeoType.geoPOINT, GeoType.geoLINE, GeoType.geoPOLYGON }, features.Skip(features.Count - 3).Select(f => f.GeometryType));
        }

        [Fact]
        public void StoreFeature_sends_height_metadata_and_filled_attributes()
        {
            RenviNixFeature flat = Feature(96, GeoType.geoPOINT, "2d", Punkt(262000.5, 6650000.25));
            flat.Noyaktighet = "god";
            flat.Synbarhet = "";
            flat.Attributter.Add(new Attributt { Id = "5530", Verdi = "Med" });
            flat.Attributter.Add(new Attributt { Id = "1893", Verdi = "" });
            RenviNixFeature hoy = Feature(96, GeoType.geoPOINT, "3d", new Geopunkt { X = 1, Y = 2, Z = 3.5, ValidHeight = 1 });
            hoy.Noyaktighet = "25";
            hoy.Synbarhet = "1";
            NVDB_Integration.StoreFeature(flat);
            NVDB_Integration.StoreFeature(hoy);
            NVDB_Integration.NewFeatures("K1");

            JsonNode sendt2d = KeptByTag("K1", "2d");
            JsonNode sendt3d = KeptByTag("K1", "3d");
            // Coordinates are written with eight decimals. The point has no valid height, so there
            // is no Z; the second point has ValidHeight 1 and Z 3.5, so it becomes POINT Z.
            Assert.Equal("POINT (262000.50000000 6650000.25000000)", sendt2d["geometri"]["wkt"].ToString());
            Assert.Equal("POINT Z (1.00000000 2.00000000 3.50000000)", sendt3d["geometri"]["wkt"].ToString());
            // Accuracy "god" is not a number and is sent as 0, and empty visibility is sent as 99.
            // Both features are expected to carry srid 5973.
            Assert.Equal(new[] { 0, 99, 5973 }, new[] { "nøyaktighet", "synbarhet", "srid" }.Select(n => (int)sendt2d["geometri"]["metadata"][n]));
            Assert.Equal(new[] { 25, 1 }, new[] { "nøyaktighet", "synbarhet" }.Select(n => (int)sendt3d["geometri"]["metadata"][n]));
            // Attribute 1893 had an empty value and is left out, so only 5530 arrives.
            Assert.Equal(new[] { "5530=Med" }, sendt2d["egenskaper"].AsArray().Select(e => e["typeId"] + "=" + e["verdi"]));
        }

        [Fact]
        public void StoreFeature_splits_polygon_rings_by_LineIndex()
        {
            // The first four points have LineIndex 0 and form the outer ring. The last four have
            // LineIndex 1 and form a second ring, each written in its own parentheses.
            NVDB_Integration.StoreFeature(Feature(5, GeoType.geoPOLYGON, "ringer",
                Punkt(0, 0), Punkt(9, 0), Punkt(9, 9), Punkt(0, 0), Punkt(2, 2, 1), Punkt(3, 2, 1), Punkt(2, 3, 1), Punkt(2, 2, 1)));
            NVDB_Integration.NewFeatures("K1");

            Assert.Equal("POLYGON ((0.00000000 0.00000000,9.00000000 0.00000000,9.00000000 9.00000000,0.00000000 0.00000000),"
                + "(2.00000000 2.00000000,3.00000000 2.00000000,2.00000000 3.00000000,2.00000000 2.00000000))",
                KeptByTag("K1", "ringer")["geometri"]["wkt"].ToString());
        }

        [Fact]
        public void UpdateFeatures_sends_only_the_chosen_parts()
        {
            // Index 0 of the trio is the point feature, so its id is reused for the update.
            string id = SubmitPointLineAndPolygon("K1", "endre")[0].DatafangstId;
            RenviNixFeature endret = Feature(96, GeoType.geoPOINT, "endre-punkt", Punkt(7, 8));
            endret.DatafangstId = id;
            endret.Attributter.Add(new Attributt { Id = "1893", Verdi = "Ny tekst" });
            NVDB_Integration.StoreFeature(endret);

            // With only the second flag set, the property is sent and the geometry is not. The
            // kept point therefore still starts at 1,2, while the property gets the new text and
            // the type id 96.
            Assert.Equal(1, NVDB_Integration.UpdateFeatures("K1", false, true, false));
            JsonNode kept = KeptByTag("K1", "endre-punkt");
            Assert.Equal("Ny tekst", kept["egenskaper"][0]["verdi"].ToString());
            Assert.Equal(96, (int)kept["egenskaper"][0]["vegobjektTypeId"]);
            Assert.StartsWith("POINT (1.0", kept["geometri"]["wkt"].ToString());

            // The value is changed before an update with only the first flag set. The unchanged
            // text in the kept feature then shows that properties were not resent, while the
            // geometry moves to 7,8.
            endret.Attributter[0].Verdi = "Ikke sendt";
            NVDB_Integration.ClearFeatures();
            NVDB_Integration.StoreFeature(endret);
            NVDB_Integration.UpdateFeatures("K1", true, false, false);
            kept = KeptByTag("K1", "endre-punkt");
            Assert.Equal("Ny tekst", kept["egenskaper"][0]["verdi"].ToString());
            Assert.StartsWith("POINT (7.0", kept["geometri"]["wkt"].ToString());
        }

        [Fact]
        public void UpdateFeatures_of_an_unknown_feature_throws_not_found()
        {
            RenviNixFeature ukjent = Feature(96, GeoType.geoPOINT, "ukjent", Punkt(1, 2));
            ukjent.DatafangstId = "finnes-ikke";
            NVDB_Integration.StoreFeature(ukjent);

            Assert.Throws<NVDBApi.NvdbNotFoundException>(() => NVDB_Integration.UpdateFeatures("K1", true, false, false));
        }

        [Fact]
        public void GetFeatureStatus_reads_the_configured_server_and_flags_types_off_the_list()
        {
            // K2 is used by this test alone: its object list holds type 96 but not type 5.
            string statusUri = "https://datafangst.example.invalid/api/v2/kontrakter/K2/status";
            // The host below is under .invalid, a reserved name that never resolves, so an answer
            // can only come from the configured write URL.
            NVDB_Integration.StoreFeature(Feature(96, GeoType.geoPOINT, "gyldig", Punkt(1, 2)));
            string gyldig = NVDB_Integration.NewFeatures("K2")[0].DatafangstId;

            FeatureCollectionStatus status = NVDB_Integration.GetFeatureStatus(statusUri);
            Assert.Equal("VALID", status.ValidationStatus);
            Assert.Equal("K2", status.FeatureCollectionId);
            Assert.Equal(gyldig, status.FeatureIdMappings.Single(m => m.Tag == "gyldig").FeatureId);

            // Clearing first means only the type 5 feature is sent next. Type 5 is not on K2's
            // list, so the status gains exactly one issue.
            NVDB_Integration.ClearFeatures();
            NVDB_Integration.StoreFeature(Feature(5, GeoType.geoPOINT, "ugyldig", Punkt(1, 2)));
            string ugyldig = NVDB_Integration.NewFeatures("K2")[0].DatafangstId;

            status = NVDB_Integration.GetFeatureStatus(statusUri);
            Assert.Equal("INVALID", status.ValidationStatus);
            ValidationIssue issue = Assert.Single(status.ValidationIssues);
            Assert.Equal(ugyldig, issue.Location.FeatureId);
            Assert.Equal(5, issue.Location.FeatureTypeId);
        }

        [Fact]
        public void UpdateObjectOperation_sets_the_operation_of_an_object()
        {
            // Index 1 of the trio is the line feature.
            string id = SubmitPointLineAndPolygon("K1", "operasjon")[1].DatafangstId;
            NVDBApi skriv = new NVDBApi(RenviNixSettings.WriteUrl, true);
            skriv.SetUsrToken(nvdb.Token);

            NVDBApi.responseWrapper<SubmissionResult> svar = skriv.UpdateObjectOperation("LUKK", "K1", id);

            Assert.Equal(200, svar.code);
            Assert.Equal(new[] { id }, svar.data.ids);
            Assert.Equal("LUKK", KeptByTag("K1", "operasjon-linje")["operasjon"].ToString());
        }
    }
}
