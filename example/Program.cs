/*
 * Runs the library end to end against one service: it prints the catalogue version, the number of
 * road object types, the contract areas and the first road links of one area. It then signs in,
 * reads the contract's object list and submits one point feature, printing the id given for each
 * one received. Exit code 2 means the wrong number of arguments. Exit code 1 means a failure or
 * that no feature was taken in. Exit code 0 means the features were submitted.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalmeVan.Example
{
    /// <summary>
    /// Eksempel på en vert som bruker JalmeVan: leser datakatalogen, kontraktsområdene og vegnettet,
    /// logger på skrivetjenesten, og sender inn ett punktobjekt for kontrakten.
    /// Argumenter: base-url bruker passord kontrakt-id kontraktsområde
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 5)
            {
                Console.Error.WriteLine("Bruk: JalmeVan.Example <base-url> <bruker> <passord> <kontrakt-id> <kontraktsområde>");
                return 2;
            }
            string baseUrl = args[0];
            string bruker = args[1];
            string passord = args[2];
            string kontraktId = args[3];
            string kontraktsomrade = args[4];

            // URLene må settes før første kall til NVDB_Integration, som lager arbeideren med dem.
            RenviNixSettings.ReadUrl = baseUrl;
            RenviNixSettings.WriteUrl = baseUrl;
            try
            {
                Console.WriteLine("Datakatalogens versjon: " + NVDB_Integration.GetVersjon());
                Console.WriteLine("Antall vegobjekttyper: " + NVDB_Integration.GetVegObjektTyper().Count);
                foreach (RenviNixKontraktsomrade omrade in NVDB_Integration.GetContractarea())
                {
                    Console.WriteLine("Kontraktsområde " + omrade.Nummer + ": " + omrade.Navn + " (" + omrade.Type + ")");
                }

                List<RenviNixVeglenke> veglenker = NVDB_Integration.GetRoadNetwork(kontraktsomrade);
                Console.WriteLine("Antall veglenker i " + kontraktsomrade + ": " + veglenker.Count);
                // Only the first three links are printed, so a large area does not flood the
                // console.
                foreach (RenviNixVeglenke veglenke in veglenker.Take(3))
                {
                    Console.WriteLine("  " + veglenke.veglenkeid + ": " + veglenke.geometri_wkt);
                }

                // The token comes from a separate NVDBApi and is then handed to the facade. Write
                // calls such as the object list and the submission need it, so sign-in has to come
                // before them.
                Token token = new NVDBApi(RenviNixSettings.WriteUrl, false).GetToken(bruker, passord).data;
                NVDB_Integration.SetUsrToken(token.tokenId);

                List<RenviNixFeatureType> objektliste = NVDB_Integration.GetObjectList(kontraktId);
                foreach (RenviNixFeatureType type in objektliste)
                {
                    Console.WriteLine("Objektliste: " + type.id + " " + type.Name);
                }

                RenviNixFeature feature = new RenviNixFeature();
                // The first entry of the object list picks the type. An empty list throws here,
                // which lands in the catch and returns 1.
                feature.TypeID = objektliste[0].id;
                feature.GeometryType = GeoType.geoPOINT;
                feature.Tag = "eksempel-1";
                // A single point with no height given and an empty attribute list, so only the
                // geometry and tag are sent.
                feature.Geopunkter = new List<Geopunkt> { new Geopunkt { X = 262000.0, Y = 6650000.0 } };
                feature.Attributter = new List<Attributt>();
                NVDB_Integration.StoreFeature(feature);
                List<RenviNixFeature> sendt = NVDB_Integration.NewFeatures(kontraktId);
                // Empties the pending list that the facade keeps for the whole process, so this
                // feature does not stay queued after the submission.
                NVDB_Integration.ClearFeatures();
                // NewFeatures gives null rather than an empty list when nothing is sent, so null
                // counts as a failure here.
                if (sendt == null)
                {
                    Console.WriteLine("Ingen objekter ble tatt imot.");
                    return 1;
                }
                foreach (RenviNixFeature mottatt in sendt)
                {
                    Console.WriteLine("Sendt: " + mottatt.Tag + " fikk id " + mottatt.DatafangstId);
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Feil: " + e.Message);
                return 1;
            }
        }
    }
}
