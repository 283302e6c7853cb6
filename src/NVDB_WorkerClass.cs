/*
 * Wraps two NVDB API clients, one for reading the data catalogue, contract areas, road network and
 * road objects, and one for submitting and updating features, and converts their replies into the
 * library's RenviNix types. Read calls copy server fields one by one. The paged road-network and
 * road-object calls follow the next-page cursor until it runs out, then flatten all pages into one
 * list. Writing takes two steps: StoreFeature turns each RenviNixFeature into a GeoJSON feature
 * and appends it to an internal collection, then NewFeatures or UpdateFeatures sends that whole
 * collection. The collection persists between sends until ClearFeatures empties it.
 */
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalmeVan
{
    public class NVDB_WorkerClass
    {
        /// <summary>
        /// Client for every catalogue, contract-area, category, version, road-network and
        /// road-object read.
        /// </summary>
        private NVDBApi lesapi;
        /// <summary>
        /// Client for submission, property and geometry updates, status, object-list and
        /// feature-collection calls; SetUsrToken forwards the token only to this one.
        /// </summary>
        private NVDBApi skrivapi;
        /// <summary>
        /// Pending features shared between calls: StoreFeature appends, NewFeatures and
        /// UpdateFeatures read the whole list in stored order, and ClearFeatures empties it.
        /// </summary>
        private GeoJsonFeatureCollection m_featureCollection;

        /// <summary>
        /// Konstrukteren setter opp Url som skal benyttes for lese og skriv basert på de Url som sendes inn.
        /// </summary>
        /// <param name="readUrl">Url for lesing fra NVDB. For eksempel https://www.vegvesen.no/nvdb/api/v2/, men kunden bestemmer selv.</param>
        /// <param name="writeUrl">Url for skriving til NVDB. For eksempel https://apiskriv.atlas.vegvesen.no/nvdb/api/v2/, men kunden bestemmer selv.</param>
        public NVDB_WorkerClass(string readUrl, string writeUrl)
        {
            lesapi = new NVDBApi(readUrl, false);
            skrivapi = new NVDBApi(writeUrl, true);

            // The list is created here so StoreFeature can append without a null check, and a
            // fresh instance holds an empty list rather than null.
            m_featureCollection = new GeoJsonFeatureCollection();
            m_featureCollection.vegobjekter = new List<GeoJsonFeature>();
        }

        /// <summary>
        /// Kailler SetUsrToken på for "skriv" api. Les api har ingen brukertoken.
        /// </summary>
        /// <param name="token"></param>
        public void SetUsrToken(string token)
        {
            skrivapi.SetUsrToken(token);
        }

        /// <summary>
        /// Henter datatypen angitt med nvdbtypeid fra datakatalogen. Finnes ingen slik datatype, returneres null
        /// </summary>
        private RenviNixVegObjektType GetVegObjektType(List<RenviNixVegObjektType> datakatalog, int nvdbtypeid)
        {
            // Linear search by ID returning the first match; a null datakatalog makes the foreach
            // throw, so callers need a loaded catalogue.
            foreach (RenviNixVegObjektType renviNixVegObjektType in datakatalog)
            {
                if (renviNixVegObjektType.ID == nvdbtypeid)
                {
                    return renviNixVegObjektType;
                }
            }
            return null;
        }


        #region Tilleggsfunksjoner

        /// <summary>
        /// Gir name en upper case som skal brukes til å navngi variabler i C# Koden, og fjerner mellomrom samt oversetter
        /// understrek til upper case.
        /// </summary>
        private string TidyObjectName(string name)
        {
            // Builds PascalCase by dropping separator characters and upper-casing the first
            // character kept at the start and after each separator; other characters keep their
            // case. Example: "vei_lys nr.1" gives "VeiLysNr1", the '1' being unchanged by
            // ToUpperInvariant. An empty name gives "" and a null name throws on name.Length.
            string result = "";

            // Starts true so the very first kept character is upper-cased.
            bool exp_camel = true;
            for (int i = 0; i < name.Length; i++)
            {
                // Separators are space, underscore, hyphen, both slashes, period and comma; a run
                // of them collapses because each one only sets the flag.
                if ((name[i] == ' ') || (name[i] == '_') || (name[i] == '-') || (name[i] == '/') || (name[i] == '\\') || (name[i] == '.') || (name[i] == ','))
                {
                    exp_camel = true;
                }
                else
                {
                    if (exp_camel)
                    {
                        result += char.ToUpperInvariant(name[i]);
                    }
                    else
                    {
                        result += name[i];
                    }
                    // Any kept character clears the flag, so only the first character after a
                    // separator is upper-cased.
                    exp_camel = false;
                }
            }


            return result;
        }

        private string TidyAttributeName(string name)
        {
            // The unit suffix becomes a period, which TidyObjectName treats as a separator and
            // drops: "Tykkelse µm" becomes "Tykkelse." and then "Tykkelse", and "Bredde mm" ends
            // as "Bredde". Only a unit preceded by a space is matched.
            string result = name;
            result = result.Replace(" µm", ".");        // Må gjøre noe med µ vi får fra NVDB.
            result = result.Replace(" mm", ".");        // Må gjøre noe med mm vi får fra NVDB.
            result = TidyObjectName(result);
            return result;
        }

        #endregion

        #region Funksjonskall for uthenting.

        /// <summary>
        /// Henter datakatalogens vegobjekttyper. Når hentingen fungerer returnerer funksjonen en liste med alle
        /// datatyper som finnes i NVDB, ellers null. Dette kallet sjekker ikke versjonsnummeret.
        /// </summary>
        /// <returns></returns>
        public List<RenviNixVegObjektType> GetVegObjektTyper()
        {
            List<VegObjektType> vegObjektTypes = lesapi.GetVegObjektTyper().data;
            List<RenviNixVegObjektType> renviNixVegObjektTypes = null;
            // A null data list gives a null result; an empty one gives an empty list.
            if (vegObjektTypes != null)
            {
                renviNixVegObjektTypes = new List<RenviNixVegObjektType>(vegObjektTypes.Count);
                foreach (VegObjektType nvdbtype in vegObjektTypes)
                {
                    RenviNixVegObjektType terType = new RenviNixVegObjektType();
                    terType.ID = nvdbtype.ID;
                    // Type names pass through TidyObjectName, so Navn differs from the server name
                    // (spaces and other separators removed), while Beskrivelse is copied
                    // unchanged.
                    terType.Navn = TidyObjectName(nvdbtype.Navn);
                    terType.Beskrivelse = nvdbtype.Beskrivelse;
                    // Kategorier stays null, not empty, when the server lists no categories.
                    if ((nvdbtype.kategorier != null) && (nvdbtype.kategorier.Count > 0))
                    {
                        terType.Kategorier = new List<RenviNixKategori>(nvdbtype.kategorier.Count);
                        foreach (Kategori nvdbkat in nvdbtype.kategorier)
                        {
                            RenviNixKategori terkat = new RenviNixKategori();
                            terkat.id = nvdbkat.ID;
                            terkat.Navn = nvdbkat.Navn;
                            terkat.Beskrivelse = nvdbkat.Beskrivelse;
                            terType.Kategorier.Add(terkat);
                        }
                    }
                    renviNixVegObjektTypes.Add(terType);
                }
            }
            return renviNixVegObjektTypes;
        }

        /// <summary>
        /// Henter beskrivelse for kontraktområdene. Returnerer null hvis ingen data kunne hentes.
        /// </summary>
        public List<RenviNixKontraktsomrade> GetContractarea()
        {
            List<Kontraktsområde> nvdbtyper = lesapi.GetContractarea().data;
            List<RenviNixKontraktsomrade> tertyper = null;
            if (nvdbtyper != null)
            {
                tertyper = new List<RenviNixKontraktsomrade>(nvdbtyper.Count);
                foreach (Kontraktsområde nvdbtype in nvdbtyper)
                {
                    // Plain field copy; unlike the catalogue type names, Navn is not tidied here.
                    RenviNixKontraktsomrade terType = new RenviNixKontraktsomrade();
                    terType.ID = nvdbtype.ID;
                    terType.Navn = nvdbtype.Navn;
                    terType.Nummer = nvdbtype.Nummer;
                    terType.Type = nvdbtype.Type;
                    tertyper.Add(terType);
                }
            }
            return tertyper;
        }

        /// <summary>
        /// Henter Kategoribeskrivelser.
        /// Returnerer null hvis ingen data kunne hentes.
        /// </summary>
        /// <returns></returns>
        public List<RenviNixKategori> GetKategorier()
        {
            // Same shape as GetContractarea: null data gives null, otherwise one RenviNixKategori
            // per server category in server order.
            List<Kategori> nvdbtyper = lesapi.GetKategorier().data;
            List<RenviNixKategori> tertyper = null;
            if (nvdbtyper != null)
            {
                tertyper = new List<RenviNixKategori>(nvdbtyper.Count);
                foreach (Kategori nvdbtype in nvdbtyper)
                {
                    RenviNixKategori terType = new RenviNixKategori();
                    terType.id = nvdbtype.ID;
                    terType.Navn = nvdbtype.Navn;
                    terType.Beskrivelse = nvdbtype.Beskrivelse;
                    tertyper.Add(terType);
                }
            }
            return tertyper;
        }

        /// <summary>
        /// Henter listen av egenskapstyper knyttet til en datatype gitt med en Id.
        /// </summary>
        /// <param name="ObjektID">Verdi i kallet til nvdb api</param>
        /// <param name="MandatoryObjectTypes">Om listen skal begrenses til å kun være påkrevde datatyper eller ikke.</param>
        /// <param name="ObjectList">Om vi skal begrense listen til egenskapstyper som er med på objektlisten eller ikke.</param>
        /// <returns></returns>
        public List<RenviNixEgenskapsType> GetEgenskapsTyper(int ObjektID, bool MandatoryObjectTypes, bool ObjectList)
        {
            // Unlike the other reads, this call returns the list itself rather than a response
            // wrapper, so there is no .data to read.
            List<EgenskapsType> nvdbtyper = lesapi.GetEgenskapsTyper(ObjektID);
            List<RenviNixEgenskapsType> tertyper = null;
            if (nvdbtyper != null)
            {
                tertyper = new List<RenviNixEgenskapsType>(nvdbtyper.Count);
                foreach (EgenskapsType nvdbtype in nvdbtyper)
                {
                    // Properties filtered out here get no HREF entry either, since GetHREF is only
                    // reached for kept ones.
                    if (IsValidEgenskap(nvdbtype, MandatoryObjectTypes, ObjectList))
                    {
                        RenviNixEgenskapsType terType = new RenviNixEgenskapsType();
                        terType.ObjektID = nvdbtype.ID;
                        // Names go through TidyAttributeName, so unit suffixes with a leading
                        // space are dropped before PascalCasing.
                        terType.Navn = TidyAttributeName(nvdbtype.Navn);
                        terType.Beskrivelse = nvdbtype.Beskrivelse;
                        terType.Type = nvdbtype.Egenskapstype;
                        terType.GeometriType = nvdbtype.Geometritype;
                        terType.SosiNavn = nvdbtype.sosiNVDBNavn;
                        terType.Min = nvdbtype.dMin;
                        terType.Maks = nvdbtype.dMaks;
                        terType.Viktighet = nvdbtype.Viktighet;

                        // Each HREF is inserted at index 0 before its own property is appended.
                        // Example: A without a height reference, then B with one, gives [A], then
                        // [HREF, A], then [HREF, A, B]. If several properties carry a height
                        // reference, the HREF found last ends up first.
                        RenviNixEgenskapsType href = GetHREF(nvdbtype);
                        if (href != null)
                        {
                            tertyper.Insert(0, href);        // Attributten HREF må komme først
                        }

                        // EnumVerdier stays null when there are no allowed values; each key is the
                        // numeric enum id as a string.
                        if ((nvdbtype.Tillatte_Verdier != null) && (nvdbtype.Tillatte_Verdier.Count > 0))
                        {
                            terType.EnumVerdier = new List<RenviNixEnumVerdi>(nvdbtype.Tillatte_Verdier.Count);
                            foreach (EnumVerdi nvdbenum in nvdbtype.Tillatte_Verdier)
                            {
                                RenviNixEnumVerdi terenum = new RenviNixEnumVerdi();
                                terenum.Key = nvdbenum.id.ToString();
                                terenum.Verdi = nvdbenum.verdi;
                                terType.EnumVerdier.Add(terenum);
                            }
                        }
                        tertyper.Add(terType);
                    }
                }
            }
            return tertyper;
        }

        /// <summary>
        /// Lager en egenskapstype HREF for høydereferanse når egenskapstypen har en høydereferanse, ellers null.
        /// </summary>
        private RenviNixEgenskapsType GetHREF(EgenskapsType egenskapsType)
        {
            // Only Høydereferanse_tall 1, 2 or 3 produce an entry: 1 gives TOPP, 2 gives FOT, and
            // 3 gives TOPP, FOT and UKJENT in that order. Zero, negatives and values of 4 or more
            // return null.
            if ((egenskapsType.Høydereferanse_tall > 0) && (egenskapsType.Høydereferanse_tall < 4))
            {
                RenviNixEgenskapsType terType = new RenviNixEgenskapsType();
                terType.ObjektID = 0;                                                   // HREF regnes som ikke registrert
                terType.Navn = "HREF";
                // Beskrivelse carries the server's textual height reference rather than a fixed
                // text.
                terType.Beskrivelse = egenskapsType.Høydereferanse;
                terType.Type = "Tekstenum";
                terType.SosiNavn = terType.Navn;
                terType.Viktighet = "PÅKREVD_IKKE_ABSOLUTT";
                if ((egenskapsType.Høydereferanse_tall == 1) || (egenskapsType.Høydereferanse_tall == 2))
                {
                    terType.EnumVerdier = new List<RenviNixEnumVerdi>(1);
                }
                else
                {
                    terType.EnumVerdier = new List<RenviNixEnumVerdi>(2);
                }
                if ((egenskapsType.Høydereferanse_tall == 1) || (egenskapsType.Høydereferanse_tall == 3))
                {
                    RenviNixEnumVerdi teritem = new RenviNixEnumVerdi();
                    teritem.Key = "TOPP";
                    teritem.Verdi = "Topp";
                    terType.EnumVerdier.Add(teritem);
                }
                if ((egenskapsType.Høydereferanse_tall == 2) || (egenskapsType.Høydereferanse_tall == 3))
                {
                    RenviNixEnumVerdi teritem = new RenviNixEnumVerdi();
                    teritem.Key = "FOT";
                    teritem.Verdi = "Fot";
                    terType.EnumVerdier.Add(teritem);
                }
                if (egenskapsType.Høydereferanse_tall == 3)
                {
                    RenviNixEnumVerdi teritem = new RenviNixEnumVerdi();
                    teritem.Key = "UKJENT";
                    teritem.Verdi = "Ukjent";
                    terType.EnumVerdier.Add(teritem);
                }
                return terType;
            }
            return null;
        }

        /// <summary>
        /// Sjekker om egenskapstypen skal være med i listen ut fra valgene MandatoryObjectTypes og ObjectList.
        /// </summary>
        private bool IsValidEgenskap(EgenskapsType egenskapsType, bool MandatoryObjectTypes, bool ObjectList)
        {
            bool isMandatory;
            // A property counts as mandatory when its Viktighet is one of the two required levels
            // or BETINGET, or when its Geometritype is LINJE, PUNKT or FLATE, whatever its
            // Viktighet.
            if ((egenskapsType.Viktighet == "PÅKREVD_ABSOLUTT") ||
                (egenskapsType.Viktighet == "PÅKREVD_IKKE_ABSOLUTT") ||
                (egenskapsType.Viktighet == "BETINGET") ||
                (egenskapsType.Geometritype == "LINJE") ||
                (egenskapsType.Geometritype == "PUNKT") ||
                (egenskapsType.Geometritype == "FLATE"))
            {
                isMandatory = true;
            }
            else
            {
                isMandatory = false;
            }

            bool isListed;
            // Being on the object list is judged only by Objektliste_Dato being non-empty.
            if (!string.IsNullOrEmpty(egenskapsType.Objektliste_Dato))
            {
                isListed = true;
            }
            else
            {
                isListed = false;
            }

            // Net rule: keep when (not MandatoryObjectTypes or mandatory) and (not ObjectList or
            // listed). With both flags false everything passes. With both true a property needs
            // both tests, so a PÅKREVD_ABSOLUTT property without Objektliste_Dato is dropped.
            if ((!MandatoryObjectTypes) || (MandatoryObjectTypes && isMandatory))
            {
                if ((!ObjectList) || (ObjectList && isListed))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Henter datakatalogens gjeldende versjon. Hvis du sjekker versjonene før og etter en innhenting av data
        /// fra datakatalogen, og når disse stemmer overens så har du gyldige data lokalt.
        /// </summary>
        /// <returns></returns>
        public string GetVersjon()
        {
            // Gives an empty string, never null, when the reply or its version text is missing.
            Versjon version = lesapi.GetVersjon().data;
            if ((version != null) && (!string.IsNullOrEmpty(version.versjon)))
            {
                return version.versjon;
            }
            return "";
        }

        #endregion

        #region Funksjonskall for innsending

        /// <summary>
        /// Lagrer objektet til en liste som finnes internt. Når alle endringer er lagt inn
        /// må listen sendes til Vegvesenet med NewFeatures(kontrakt).
        /// </summary>
        /// <param name="Feature"></param>
        public void StoreFeature(RenviNixFeature Feature)
        {
            // Nothing is sent here: the feature is converted to its GeoJSON form and appended to
            // m_featureCollection, so the order of StoreFeature calls is the order in which
            // NewFeatures later pairs ids.
            GeoJsonFeature terGeoJsonfeature = new GeoJsonFeature();
            List<Geopunkt> geopunkter = Feature.Geopunkter;

            terGeoJsonfeature.typeId = Feature.TypeID;
            terGeoJsonfeature.tag = Feature.Tag;
            terGeoJsonfeature.datafangstId = Feature.DatafangstId;

            terGeoJsonfeature.geometri = new GeoJsonGeometry();

            terGeoJsonfeature.geometri.metadata = new GeoJsonMetadata();

            // Only the three GeoType values below set a geometry type and coordinates; any other
            // value leaves them unset, while metadata and properties are still filled.
            if (Feature.GeometryType == GeoType.geoPOINT)
            {
                terGeoJsonfeature.geometri.SetGeometryType("Point");
                // A point uses only Geopunkter[0] and ignores further entries; an empty list or a
                // null Geopunkter throws here.
                if (geopunkter[0].ValidHeight != 0)
                {
                    // The coordinate is a 1-by-3 array when the height is valid and 1-by-2
                    // otherwise, and Set3D records which.
                    double[,] punkt = { { geopunkter[0].X, geopunkter[0].Y, geopunkter[0].Z } };
                    terGeoJsonfeature.geometri.SetCoordinates(punkt);
                    terGeoJsonfeature.geometri.Set3D(true);
                }
                else
                {
                    double[,] punkt = { { geopunkter[0].X, geopunkter[0].Y } };
                    terGeoJsonfeature.geometri.SetCoordinates(punkt);
                    terGeoJsonfeature.geometri.Set3D(false);
                }
            }
            else if (Feature.GeometryType == GeoType.geoLINE)
            {
                terGeoJsonfeature.geometri.SetGeometryType("LineString");
                // Each line vertex becomes its own one-row double[,] inside an object array, so
                // the array length equals the number of points.
                object[] li = new object[geopunkter.Count];
                for (int i = 0; i < geopunkter.Count; i++)
                {
                    if (geopunkter[i].ValidHeight != 0)
                    {
                        li[i] = new double[,] { { geopunkter[i].X, geopunkter[i].Y, geopunkter[i].Z } };
                        // Set3D runs for every vertex, here and in the polygon loop, so the flag
                        // left on the geometry comes from the last vertex handled.
                        terGeoJsonfeature.geometri.Set3D(true);
                    }
                    else
                    {
                        li[i] = new double[,] { { geopunkter[i].X, geopunkter[i].Y } };
                        terGeoJsonfeature.geometri.Set3D(false);
                    }
                }
                // Coordinates are set once, after all vertices are built.
                terGeoJsonfeature.geometri.SetCoordinates(li);
            }
            else if (Feature.GeometryType == GeoType.geoPOLYGON)
            {
                terGeoJsonfeature.geometri.SetGeometryType("Polygon");
                // The polygon is an array of rings, one per LineIndex group as counted by
                // GetLineCount, and each ring is an array of vertices in stored order.
                object[] polygon2d = new object[GetLineCount(geopunkter)];
                for (int j = 0; j < polygon2d.Length; j++)
                {
                    int si, ei;
                    int n = 0;
                    // Ring j is located by the LineIndex equal to j, so LineIndex values are
                    // expected to run 0, 1, 2... in contiguous runs. Example: LineIndex 0,0,0,1,1
                    // gives two rings, points 0-2 and points 3-4.
                    GetLineIndex(geopunkter, j, out si, out ei);
                    // The ring size is ei - si + 1 because ei is inclusive.
                    object[] poly = new object[(ei - si) + 1];
                    for (int i = si; i <= ei; i++)
                    {
                        if (geopunkter[i].ValidHeight != 0)
                        {
                            poly[n++] = new double[,] { { geopunkter[i].X, geopunkter[i].Y, geopunkter[i].Z } };
                            terGeoJsonfeature.geometri.Set3D(true);
                        }
                        else
                        {
                            poly[n++] = new double[,] { { geopunkter[i].X, geopunkter[i].Y } };
                            terGeoJsonfeature.geometri.Set3D(false);
                        }
                    }
                    polygon2d[j] = poly;
                }
                terGeoJsonfeature.geometri.SetCoordinates(polygon2d);
            }
            // Every stored geometry gets this same fixed srid, whatever the input points.
            terGeoJsonfeature.geometri.metadata.srid = 5973;
            terGeoJsonfeature.geometri.metadata.datafangstmetode = Feature.Maalemetode;
            int nøyaktighet;
            // Accuracy text that is empty or not an integer becomes 0.
            if (int.TryParse(Feature.Noyaktighet, out nøyaktighet))
            {
                terGeoJsonfeature.geometri.metadata.nøyaktighet = nøyaktighet;
            }
            else
            {
                terGeoJsonfeature.geometri.metadata.nøyaktighet = 0;
            }
            int synbarhet;
            // Synbarhet that does not parse as an integer falls back to 99 rather than 0.
            if (int.TryParse(Feature.Synbarhet, out synbarhet))
            {
                terGeoJsonfeature.geometri.metadata.synbarhet = synbarhet;
            }
            else
            {
                terGeoJsonfeature.geometri.metadata.synbarhet = 99;
            }
            terGeoJsonfeature.geometri.metadata.datafangstMetodeHøyde = Feature.HMaalemetode;
            int nøyaktighetHøyde;
            // Height accuracy uses the same fallback to 0 as the plane accuracy.
            if (int.TryParse(Feature.HNoyaktighet, out nøyaktighetHøyde))
            {
                terGeoJsonfeature.geometri.metadata.nøyaktighetHøyde = nøyaktighetHøyde;
            }
            else
            {
                terGeoJsonfeature.geometri.metadata.nøyaktighetHøyde = 0;
            }
            // Date, height reference and the two method fields are passed on as text without
            // checks.
            terGeoJsonfeature.geometri.metadata.datafangstDato = Feature.Maaledato;
            terGeoJsonfeature.geometri.metadata.høydereferanse = Feature.HRef;

            terGeoJsonfeature.egenskaper = new List<GeoJsonEgenskap>();
            // Attributter must not be null, since .Count below would throw.
            List<Attributt> eqs = Feature.Attributter;
            if (eqs.Count > 0)
            {
                for (int i = 0; i < eqs.Count; i++)
                {
                    // Properties with an empty or null Verdi are left out. Each kept Id must parse
                    // as an int; otherwise int.Parse throws FormatException before the Add below,
                    // and the feature is not stored.
                    if (!string.IsNullOrEmpty(eqs[i].Verdi))
                    {
                        GeoJsonEgenskap eq = new GeoJsonEgenskap();
                        eq.typeId = int.Parse(eqs[i].Id);
                        eq.verdi = eqs[i].Verdi;
                        terGeoJsonfeature.egenskaper.Add(eq);
                    }
                }
            }
            m_featureCollection.vegobjekter.Add(terGeoJsonfeature);
        }

        /// <summary>
        /// Sender datasettet til publiseringsmottaket og returnerer en feature med Tag og DatafangstId for hver
        /// av featurene som fikk en id. Returnerer null hvis innsendingen ikke lyktes.
        /// </summary>
        public List<RenviNixFeature> NewFeatures(string ContractId)
        {
            // Sends every stored feature in one call, together with the contract id.
            NVDBApi.responseWrapper<SubmissionResult> response = skrivapi.NewFeatureCollection(m_featureCollection, ContractId);
            List<RenviNixFeature> tervegobjekter = null;
            RenviNixFeature tervegobjekt = null;
            if (response != null)
            {
                // Success needs data, at least one id and a status code from 200 to 299; anything
                // else, including a null response, returns null.
                if ((response.data != null) && (response.data.ids.Count > 0) && (response.code >= 200) && (response.code < 300))
                {
                    tervegobjekter = new List<RenviNixFeature>(m_featureCollection.vegobjekter.Count);
                    // Ids are paired with stored features by position: feature i gets ids[i] as
                    // DatafangstId, together with its Tag. With three stored features and two ids,
                    // only the first two are returned.
                    for (int i = 0; i < m_featureCollection.vegobjekter.Count; i++)
                    {
                        if (i < response.data.ids.Count)
                        {
                            tervegobjekt = new RenviNixFeature();
                            tervegobjekt.Tag = m_featureCollection.vegobjekter[i].tag;
                            tervegobjekt.DatafangstId = response.data.ids[i];
                            tervegobjekter.Add(tervegobjekt);
                        }
                    }
                    // The stored collection is kept after sending, so unless ClearFeatures runs
                    // first, the next NewFeatures sends the same features again.
                    return tervegobjekter;
                }
            }
            return null;
        }

        /// <summary>
        /// Oppdaterer vegobjektdata i NVDB. Denne metoden vil løpe gjennom alle features i listen og gjør endringer til hver av de enkelte features.
        /// </summary>
        /// <param name="ContractId">Id til kontrakten vi jobber med.</param>
        /// <param name="update_geometry">Flagg for om geometri skal oppdateres.</param>
        /// <param name="update_properties">Flagg for om egenskaper skal oppdateres.</param>
        /// <param name="update_operation">Benyttes ikke.</param>
        /// <returns></returns>
        public int UpdateFeatures(string ContractId, bool update_geometry, bool update_properties, bool update_operation)
        {
            // Sender eventuell endring av egenskaper
            if (update_properties)
            {
                // Every property of every stored feature goes out as its own request, targeted by
                // the feature's datafangstId. Example: two features with three kept properties
                // each make six requests before any geometry is sent.
                foreach (GeoJsonFeature feature in m_featureCollection.vegobjekter)
                {
                    foreach (GeoJsonEgenskap eq in feature.egenskaper)
                    {
                        // The feature's typeId is copied onto each property here, because
                        // StoreFeature leaves vegobjektTypeId unset.
                        eq.vegobjektTypeId = feature.typeId;
                        NVDBApi.responseWrapper<SubmissionResult> response;
                        do
                        {
                            response = skrivapi.UpdateObjectProperties(eq, ContractId, feature.datafangstId);
                            // A 429 reply is retried after about one second, as often as it
                            // recurs; any other code, success or failure, ends the loop and is not
                            // inspected further.
                            if (response.code == 429)
                            {
                                System.Threading.Thread.Sleep(1010);
                            }
                        } while (response.code == 429);
                    }
                }
            }

            // Sender geometri endringer
            if (update_geometry)
            {
                foreach (GeoJsonFeature feature in m_featureCollection.vegobjekter)
                {
                    NVDBApi.responseWrapper<SubmissionResult> response;
                    do
                    {
                        // One geometry request per feature, sent after all property requests when
                        // both flags are set.
                        response = skrivapi.UpdateObjectGeometry(feature.geometri, ContractId, feature.datafangstId);
                        if (response.code == 429)
                        {
                            System.Threading.Thread.Sleep(1010);
                        }
                    } while (response.code == 429);
                }
            }

            // Returns the number of stored features, not the number of requests that succeeded.
            return m_featureCollection.vegobjekter.Count;
        }

        /// <summary>
        /// Sletter alle features som er lagret for innsending.
        /// </summary>
        public void ClearFeatures()
        {
            // Call this between batches; StoreFeature, NewFeatures and UpdateFeatures never empty
            // the list themselves.
            m_featureCollection.vegobjekter.Clear();
        }

        private int GetLineCount(List<Geopunkt> ind)
        {
            // Counts runs of equal LineIndex between neighbouring points, starting at 1: 0,0,1,1
            // gives 2, and 0,1,0 gives 3 because a value seen again after a change counts as a new
            // run. An empty list throws at ind[0].
            int antlinjer = 1;

            int si_linje = ind[0].LineIndex;
            for (int i = 0; i < ind.Count; i++)
            {
                if (si_linje != ind[i].LineIndex)
                {
                    antlinjer++;
                    si_linje = ind[i].LineIndex;
                }
            }
            return antlinjer;
        }

        private void GetLineIndex(List<Geopunkt> ind, int line, out int start, out int stop)
        {
            bool exp_start = false;
            bool exp_stop = false;
            start = 0;
            stop = ind.Count - 1;
            for (int i = 0; i < ind.Count; i++)
            {
                if ((ind[i].LineIndex == line) && (!exp_start))
                {
                    exp_start = true;
                    start = i;
                }
                // Only the first non-matching point after the run marks its end; later points are
                // ignored.
                if ((ind[i].LineIndex != line) && (exp_start) && (!exp_stop))
                {
                    exp_stop = true;
                    stop = i - 1;
                }
            }
        }
        #endregion

        #region Funksjonskall for retur av status

        public FeatureCollectionStatus GetFeatureStatus(string StatusUri)
        {
            // Returns the status payload from the write client, or null when the reply carries
            // none; StatusUri is passed on unchanged.
            return skrivapi.GetFeatureCollectionStatus(StatusUri).data;
        }

        /// <summary>
        /// Only the geometry type is filled in for each feature. FeatureCollectionId is not read.
        /// Types other than these strings are left at the GeoType default.
        /// </summary>
        public List<RenviNixFeature> GetFeatures(string ContractId, string FeatureCollectionId)
        {
            // The whole collection for the contract is fetched; a null payload gives null.
            GeoJsonFeatureCollection featureCollection = skrivapi.GetFeatureCollection(ContractId).data;
            List<RenviNixFeature> terfeatures = null;
            if (featureCollection != null)
            {
                terfeatures = new List<RenviNixFeature>(featureCollection.vegobjekter.Count);
                foreach (GeoJsonFeature feature in featureCollection.vegobjekter)
                {
                    RenviNixFeature terfeature = new RenviNixFeature();
                    // Point and line accept both the catalogue name and the GeoJSON name, while
                    // polygon is matched only by its GeoJSON name.
                    if ((feature.geometri.GetGeometryType() == "PUNKT") || (feature.geometri.GetGeometryType() == "Point"))
                    {
                        terfeature.GeometryType = GeoType.geoPOINT;
                    }
                    else if ((feature.geometri.GetGeometryType() == "LINJE") || (feature.geometri.GetGeometryType() == "LineString"))
                    {
                        terfeature.GeometryType = GeoType.geoLINE;
                    }
                    else if (feature.geometri.GetGeometryType() == "Polygon")
                    {
                        terfeature.GeometryType = GeoType.geoPOLYGON;
                    }
                    terfeatures.Add(terfeature);
                }
            }
            return terfeatures;
        }

        /// <summary>
        /// Henter objektlisten til kunden med den credentialen som gjelder for kunden.
        /// </summary>
        /// <returns></returns>
        public List<RenviNixFeatureType> GetObjectList(string ContractId)
        {
            List<RenviNixFeatureType> terTypes = null;
            // The object list comes from the write client and needs the contract id; names are
            // filled from a full catalogue fetch made again on every call.
            ObjectList nvdbObjectList = skrivapi.GetObjectList(ContractId).data;
            // If this catalogue fetch returns null while the object list has elements,
            // GetVegObjektType throws NullReferenceException when searching it.
            List<RenviNixVegObjektType> terVegObjektTypes = GetVegObjektTyper();
            if (nvdbObjectList != null)
            {
                terTypes = new List<RenviNixFeatureType>(nvdbObjectList.elementer.Count);
                foreach (FeatureType feat in nvdbObjectList.elementer)
                {
                    RenviNixFeatureType terType = new RenviNixFeatureType();
                    terType.id = feat.nvdbTypeId;
                    RenviNixVegObjektType terVegObjektType = GetVegObjektType(terVegObjektTypes, feat.nvdbTypeId);
                    if (terVegObjektType != null)
                    {
                        // Name takes the tidied catalogue name; types missing from the catalogue
                        // stay in the list with Name null.
                        terType.Name = terVegObjektType.Navn;
                    }
                    terTypes.Add(terType);
                }
            }
            return terTypes;
        }

        #endregion

        #region Henting av vegnett og vegobjekter

        /// <summary>
        /// Utachenting av vegnettsinformasjonen i et rektangel angitt med fire hjørner (dobbelt type). Denne
        /// hentingen vil hente inn data direkte fra NVDB, side for side. Følgende data felter finnes:
        /// "felt",
        /// "retning",
        /// "geometri_kvalitet_noyaktighet",
        /// "geometri_kvalitet_synbarhet",
        /// "geometri_kvalitet_hoydenoyaktighet",
        /// "geometri_kvalitet_metode",
        /// "geometri_kvalitet_maksimaltavvik",
        /// "geometri_datafangstdato",
        /// "geometri_srid",
        /// "geometri_wkt",
        /// "geometri_kommune",
        /// "geometri_temakode",
        /// "href",
        /// "kortform",
        /// "medium",
        /// "metadata_returnert",
        /// "sluttnode",
        /// "sluttposisjon",
        /// "startnode",
        /// "startposisjon",
        /// "strekningslengde",
        /// "topologiniva",
        /// "typeveg",
        /// "veglenkeid"
        /// </summary>
        /// <param name="lat_min"></param>
        /// <param name="lat_maks"></param>
        /// <param name="lon_min"></param>
        /// <param name="lon_maks"></param>
        /// <returns></returns>
        public List<RenviNixVeglenke> GetRoadNetwork(double lat_min, double lat_maks, double lon_min, double lon_maks)
        {
            // Pages are gathered first and mapped afterwards, so the result list can be sized from
            // the summed object counts of all pages.
            List<Vegnett> vegnett = new List<Vegnett>();
            int antall = 0;

            List<RenviNixVeglenke> results = null;
            // The first request uses an empty cursor. A null first page makes the whole call
            // return null, while an empty first page gives an empty list.
            Vegnett respons_vegnett = lesapi.GetRoadNetwork(lat_min, lat_maks, lon_min, lon_maks, "").data;
            if (respons_vegnett != null)
            {
                vegnett.Add(respons_vegnett);
                // Paging stops on a null page, an empty page, or a missing next cursor. A null
                // page is not added to the list.
                while ((respons_vegnett != null) && (respons_vegnett.Objekter.Count > 0) && (respons_vegnett.metadata.neste != null) && (!string.IsNullOrEmpty(respons_vegnett.metadata.neste.start)))
                {
                    // The rectangle is sent again unchanged on every page; only the cursor moves
                    // on.
                    respons_vegnett = lesapi.GetRoadNetwork(lat_min, lat_maks, lon_min, lon_maks, respons_vegnett.metadata.neste.start).data;
                    if (respons_vegnett != null)
                    {
                        vegnett.Add(respons_vegnett);
                    }
                }
                foreach (Vegnett vlist in vegnett)
                {
                    antall += vlist.Objekter.Count;
                }
                results = new List<RenviNixVeglenke>(antall);
                foreach (Vegnett vlist in vegnett)
                {
                    foreach (Veglenkesekvens vl in vlist.Objekter)
                    {
                        RenviNixVeglenke terVeglenke = new RenviNixVeglenke();
                        terVeglenke.felt = vl.felt;
                        // Optional parts (superstedfesting, geometri, kvalitet, metadata) are
                        // checked for null, and their fields keep default values when a part is
                        // absent.
                        if (vl.superstedfesting != null)
                        {
                            terVeglenke.retning = vl.superstedfesting.retning;
                        }
                        if (vl.geometri != null)
                        {
                            if (vl.geometri.kvalitet != null)
                            {
                                terVeglenke.geometri_kvalitet_hoydenoyaktighet = vl.geometri.kvalitet.nøyaktighetHøyde;
                                terVeglenke.geometri_kvalitet_metode = vl.geometri.kvalitet.målemetode;
                                terVeglenke.geometri_kvalitet_noyaktighet = vl.geometri.kvalitet.nøyaktighet;
                                terVeglenke.geometri_kvalitet_synbarhet = vl.geometri.kvalitet.synbarhet;
                                terVeglenke.geometri_kvalitet_maksimaltavvik = vl.geometri.kvalitet.maksimaltAvvik;
                            }
                            terVeglenke.geometri_datafangstdato = vl.geometri.datafangstdato;
                            terVeglenke.geometri_srid = vl.geometri.srid;
                            terVeglenke.geometri_wkt = vl.geometri.wkt;
                            terVeglenke.geometri_kommune = vl.geometri.kommune;
                            terVeglenke.geometri_temakode = vl.geometri.temakode;
                            terVeglenke.medium = vl.geometri.medium;
                        }
                        terVeglenke.href = vl.href;
                        terVeglenke.kortform = vl.kortform;
                        if (vl.metadata != null)
                        {
                            terVeglenke.metadata_returnert = vl.metadata.returnert;
                        }
                        terVeglenke.sluttnode = vl.sluttnode;
                        terVeglenke.sluttposisjon = vl.sluttposisjon;
                        terVeglenke.startnode = vl.startnode;
                        terVeglenke.startposisjon = vl.startposisjon;
                        terVeglenke.strekningslengde = vl.lengde;
                        terVeglenke.topologiniva = vl.topologinivå;
                        terVeglenke.typeveg = vl.typeVeg;
                        // The id joins sequence id and link number with an underscore: sequence
                        // 123 with number 4 gives "123_4".
                        terVeglenke.veglenkeid = $"{vl.veglenkesekvensid}_{vl.veglenkenummer}";
                        results.Add(terVeglenke);
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Funksjonen henter vegnettet direkte fra Vegvesenets server nvdb med hensyn til kontraktområder som for eksempel:
        /// Beskyttelse_mot_steinsprang
        /// DV_Os_avd_3_Ullensvang
        /// DS_Hallingdal
        /// Driftsavtale_Vik
        /// DS_Ringerike
        /// DS_Midtnordfjord
        /// DS_Tromso
        /// DS_Sunm_ø
        /// DS_S_rlandet
        /// DV_Vestre_Viken
        /// DV_Midtre_Viken
        /// DV_Østre_Viken
        /// DV_Trondheimsregionen
        /// 
        /// 
        /// Funksjonen henter de gjeldende veglenkene som er definert i kontraktområdet.
        /// </summary>
        /// <param name="ContractArea"></param>
        /// <returns></returns>
        public List<RenviNixVeglenke> GetRoadNetwork(string ContractArea)
        {
            // Same paging and mapping as the rectangle overload, with the contract area name in
            // place of the coordinates; a null first page returns null.
            List<Vegnett> vegnett = new List<Vegnett>();
            int antall = 0;

            List<RenviNixVeglenke> results = null;
            Vegnett respons_vegnett = lesapi.GetRoadNetwork(ContractArea, "").data;
            if (respons_vegnett != null)
            {
                vegnett.Add(respons_vegnett);
                while ((respons_vegnett != null) && (respons_vegnett.Objekter.Count > 0) && (respons_vegnett.metadata.neste != null) && (!string.IsNullOrEmpty(respons_vegnett.metadata.neste.start)))
                {
                    // Only the cursor changes between requests; the contract area is sent again
                    // each time.
                    respons_vegnett = lesapi.GetRoadNetwork(ContractArea, respons_vegnett.metadata.neste.start).data;
                    if (respons_vegnett != null)
                    {
                        vegnett.Add(respons_vegnett);
                    }
                }
                foreach (Vegnett vlist in vegnett)
                {
                    antall += vlist.Objekter.Count;
                }
                results = new List<RenviNixVeglenke>(antall);
                foreach (Vegnett vlist in vegnett)
                {
                    foreach (Veglenkesekvens vl in vlist.Objekter)
                    {
                        RenviNixVeglenke terVeglenke = new RenviNixVeglenke();
                        terVeglenke.felt = vl.felt;
                        if (vl.superstedfesting != null)
                        {
                            terVeglenke.retning = vl.superstedfesting.retning;
                        }
                        if (vl.geometri != null)
                        {
                            if (vl.geometri.kvalitet != null)
                            {
                                terVeglenke.geometri_kvalitet_hoydenoyaktighet = vl.geometri.kvalitet.nøyaktighetHøyde;
                                terVeglenke.geometri_kvalitet_metode = vl.geometri.kvalitet.målemetode;
                                terVeglenke.geometri_kvalitet_noyaktighet = vl.geometri.kvalitet.nøyaktighet;
                                terVeglenke.geometri_kvalitet_synbarhet = vl.geometri.kvalitet.synbarhet;
                                terVeglenke.geometri_kvalitet_maksimaltavvik = vl.geometri.kvalitet.maksimaltAvvik;
                            }
                            terVeglenke.geometri_datafangstdato = vl.geometri.datafangstdato;
                            terVeglenke.geometri_srid = vl.geometri.srid;
                            terVeglenke.geometri_wkt = vl.geometri.wkt;
                            terVeglenke.geometri_kommune = vl.geometri.kommune;
                            terVeglenke.geometri_temakode = vl.geometri.temakode;
                            terVeglenke.medium = vl.geometri.medium;
                        }
                        terVeglenke.href = vl.href;
                        terVeglenke.kortform = vl.kortform;
                        if (vl.metadata != null)
                        {
                            terVeglenke.metadata_returnert = vl.metadata.returnert;
                        }
                        terVeglenke.sluttnode = vl.sluttnode;
                        terVeglenke.sluttposisjon = vl.sluttposisjon;
                        terVeglenke.startnode = vl.startnode;
                        terVeglenke.startposisjon = vl.startposisjon;
                        terVeglenke.strekningslengde = vl.lengde;
                        terVeglenke.topologiniva = vl.topologinivå;
                        terVeglenke.typeveg = vl.typeVeg;
                        // Same composite id form as the rectangle overload.
                        terVeglenke.veglenkeid = $"{vl.veglenkesekvensid}_{vl.veglenkenummer}";
                        results.Add(terVeglenke);
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Funksjonen henter de vegobjektene angitt av type, og som befinner seg i rektangel definert med to koordinater angitt
        /// som lengdegrad og breddegrad, som dobbelt type og med desimaltall for brøkdel.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="lat_min"></param>
        /// <param name="lat_maks"></param>
        /// <param name="lon_min"></param>
        /// <param name="lon_maks"></param>
        /// <returns></returns>
        public List<RenviNixVegObjekt> GetRoadObjects(int type, double lat_min, double lat_maks, double lon_min, double lon_maks)
        {
            // Pages of road objects of the given type are collected with the same cursor loop as
            // the road network, then flattened in page order.
            List<VegObjekter> vegobjekter = new List<VegObjekter>();
            int antall = 0;

            List<RenviNixVegObjekt> results = null;
            VegObjekter respons_vegobjekter = lesapi.GetRoadObjects(type, lat_min, lat_maks, lon_min, lon_maks, "").data;
            if (respons_vegobjekter != null)
            {
                vegobjekter.Add(respons_vegobjekter);
                while ((respons_vegobjekter != null) && (respons_vegobjekter.objekter.Count > 0) && (respons_vegobjekter.metadata.neste != null) && (!string.IsNullOrEmpty(respons_vegobjekter.metadata.neste.start)))
                {
                    // Each later request passes the previous page's neste.start, so the server
                    // continues after that page.
                    respons_vegobjekter = lesapi.GetRoadObjects(type, lat_min, lat_maks, lon_min, lon_maks, respons_vegobjekter.metadata.neste.start).data;
                    if (respons_vegobjekter != null)
                    {
                        vegobjekter.Add(respons_vegobjekter);
                    }
                }
                foreach (VegObjekter vlist in vegobjekter)
                {
                    antall += vlist.objekter.Count;
                }
                results = new List<RenviNixVegObjekt>(antall);
                foreach (VegObjekter vlist in vegobjekter)
                {
                    foreach (VegObjekt vl in vlist.objekter)
                    {
                        RenviNixVegObjekt terVegObjekt = new RenviNixVegObjekt();
                        // There are no null checks here: an object without geometri, metadata or
                        // metadata.type makes this throw NullReferenceException.
                        terVegObjekt.geometri_wkt = vl.geometri.wkt;
                        terVegObjekt.Egenskaper = vl.egenskaper;
                        terVegObjekt.ObjektID = vl.id;
                        // TypeID and TypeNavn come from each object's own metadata, not from the
                        // type argument.
                        terVegObjekt.TypeID = vl.metadata.type.id;
                        terVegObjekt.TypeNavn = vl.metadata.type.navn;
                        terVegObjekt.Startdato = vl.metadata.startdato;
                        terVegObjekt.Sluttdato = vl.metadata.sluttdato;
                        results.Add(terVegObjekt);
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Funksjonen henter de vegobjektene angitt av type, og som befinner seg i det angitte kontraktområdet.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="ContractArea">Kontraktsområde</param>
        /// <returns></returns>
        public List<RenviNixVegObjekt> GetRoadObjects(int type, string ContractArea)
        {
            // Contract-area variant of the road-object fetch. Paging stops on a null or empty page
            // or a missing next cursor, and a null first page returns null.
            List<VegObjekter> vegobjekter = new List<VegObjekter>();
            int antall = 0;

            List<RenviNixVegObjekt> results = null;
            VegObjekter respons_vegobjekter = lesapi.GetRoadObjects(type, ContractArea, "").data;
            if (respons_vegobjekter != null)
            {
                vegobjekter.Add(respons_vegobjekter);
                while ((respons_vegobjekter != null) && (respons_vegobjekter.objekter.Count > 0) && (respons_vegobjekter.metadata.neste != null) && (!string.IsNullOrEmpty(respons_vegobjekter.metadata.neste.start)))
                {
                    respons_vegobjekter = lesapi.GetRoadObjects(type, ContractArea, respons_vegobjekter.metadata.neste.start).data;
                    if (respons_vegobjekter != null)
                    {
                        vegobjekter.Add(respons_vegobjekter);
                    }
                }
                foreach (VegObjekter vlist in vegobjekter)
                {
                    antall += vlist.objekter.Count;
                }
                results = new List<RenviNixVegObjekt>(antall);
                foreach (VegObjekter vlist in vegobjekter)
                {
                    foreach (VegObjekt vl in vlist.objekter)
                    {
                        RenviNixVegObjekt terVegObjekt = new RenviNixVegObjekt();
                        // Objects are mapped as in the rectangle overload, so geometri and
                        // metadata must be present here too.
                        terVegObjekt.geometri_wkt = vl.geometri.wkt;
                        terVegObjekt.Egenskaper = vl.egenskaper;
                        terVegObjekt.ObjektID = vl.id;
                        terVegObjekt.TypeID = vl.metadata.type.id;
                        terVegObjekt.TypeNavn = vl.metadata.type.navn;
                        terVegObjekt.Startdato = vl.metadata.startdato;
                        terVegObjekt.Sluttdato = vl.metadata.sluttdato;
                        results.Add(terVegObjekt);
                    }
                }
            }
            return results;
        }

        #endregion
    }
}
