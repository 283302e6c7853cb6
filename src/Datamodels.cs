/*
 * Data types exchanged with the NVDB REST API through NVDBApi: property-type definitions with
 * allowed values and numeric bounds, status records for submitted feature collections, and the
 * feature, geometry, property and operation bodies used when writing road objects. EgenskapsType
 * keeps each bound twice, as the received text and as a double that the text setter fills.
 * GeoJsonGeometry holds its type, coordinates and 3D flag behind Set/Get methods and turns them
 * into a WKT string on demand.
 */
using System;
using System.Collections.Generic;

namespace JalmeVan
{
    /// <summary>
    /// One allowed value of an enumerated property type, as listed in
    /// EgenskapsType.Tillatte_Verdier.
    /// </summary>
    public class EnumVerdi
    {
        public int id { get; set; }

        public string verdi { get; set; }
    }
  

    public class EgenskapsType
    {
        private string sMaks;
        private string sMin;

        public string Beskrivelse { get; set; }

        public string Navn { get; set; }

        public int ID { get; set; }

        public string Egenskapstype { get; set; }

        public string Geometritype { get; set; }

        public List<EnumVerdi> Tillatte_Verdier { get; set; }

        public string Viktighet { get; set; }

        public string Objektliste_Dato { get; set; }

        public string sosiNVDBNavn { get; set; }

        /// <summary>
        /// Filled by the Min and Maks setters; assigning dMin or dMaks directly leaves the text
        /// bound unchanged.
        /// </summary>
        public double dMin { get; set; }

        public double dMaks { get; set; }

        public string Høydereferanse { get; set; }

        public int Høydereferanse_tall { get; set; }

        /// <summary>
        /// Keeps the text as given and parses it with the invariant culture and
        /// NumberStyles.Number, which accepts a sign, a decimal point and comma group separators:
        /// "-2.5" gives -2.5 and "1,000" gives 1000. Null, empty or non-numeric text sets dMin to
        /// float.MinValue, so dMin always holds a number.
        /// </summary>
        public string Min
        {
            get { return sMin; }
            set
            {
                sMin = value;
                float fTall;                
                if (float.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out fTall))
                {
                    dMin = fTall;
                }
                else
                {
                    dMin = float.MinValue;
                }
            }
        }

        /// <summary>
        /// Parses like Min, but a failed parse sets dMaks to float.MaxValue, so two unreadable
        /// bounds span the whole float range.
        /// </summary>
        public string Maks
        {
            get { return sMaks; }
            set
            {
                sMaks = value;
                Single fTall;
                if (Single.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out fTall))
                {
                    dMaks = fTall;
                }
                else
                {
                    dMaks = float.MaxValue;
                }
            }
        }
    }

    public class FeatureCollectionStatus
    {
        public string FeatureCollectionId { get; set; }

        public List<FeatureMapping> FeatureIdMappings { get; set; }

        public List<ValidationIssue> ValidationIssues { get; set; }

        public string ValidationStatus { get; set; }
    }

    public class FeatureMapping
    {
        public string FeatureId { get; set; }

        public string Tag { get; set; }
    }

    /// <summary>
    /// Geometry body for NVDBApi.UpdateObjectGeometry and part of each GeoJsonFeature; every setter
    /// method returns the value it was given.
    /// </summary>
    public class GeoJsonGeometry
    {
        /// <summary>
        /// JsonProperty lets Newtonsoft.Json read and write this private property; its value picks
        /// the branch taken in wkt.
        /// </summary>
        [Newtonsoft.Json.JsonProperty]
        private string type { get; set; }

        public string SetGeometryType(string type)
        {
            this.type = type;
            return type;
        }
        public string GetGeometryType()
        {
            return type;
        }

        /// <summary>
        /// Shape expected by wkt: a double[,] for Point, an object[] of double[,] vertices for
        /// LineString, and an object[] of such vertex arrays, one per ring, for Polygon; row 0 of
        /// each double[,] holds x, y and, when 3D, z.
        /// </summary>
        private object coordinates { get; set; }

        public object SetCoordinates(object coordinates)
        {
            this.coordinates = coordinates;
            return coordinates;
        }
        public object GetCoordinates()
        {
            return coordinates;
        }

        private bool _3d { get; set; }

        public bool Set3D(bool _3d)
        {
            this._3d = _3d;
            return _3d;
        }
        public bool Get3D()
        {
            return _3d;
        }


        /// <summary>
        /// Type names other than Point, LineString and Polygon give an empty string, and
        /// coordinates of another shape throw InvalidCastException. Numbers use the invariant
        /// culture with eight decimals, so a 2D Point at (10.5, 59.9) yields "POINT (10.50000000
        /// 59.90000000)".
        /// </summary>
        public string wkt
        {
            get
            {
                string strwkt = "";
                if (type == "Point")
                {
                    if (_3d)
                        strwkt = string.Format(System.Globalization.CultureInfo.InvariantCulture, "POINT Z ({0:F8} {1:F8} {2:F8})", ((double[,])this.coordinates)[0, 0], ((double[,])this.coordinates)[0, 1], ((double[,])this.coordinates)[0, 2]);
                    else
                        strwkt = string.Format(System.Globalization.CultureInfo.InvariantCulture, "POINT ({0:F8} {1:F8})", ((double[,])this.coordinates)[0, 0], ((double[,])this.coordinates)[0, 1]);
                }
                else if (type == "LineString")
                {
                    if (_3d)
                        strwkt = "LINESTRING Z (";
                    else
                        strwkt = "LINESTRING (";

                    // Each vertex is written with a trailing comma and the last comma is cut
                    // afterwards, so vertices (1,2) and (3,4) give "LINESTRING (1.00000000
                    // 2.00000000,3.00000000 4.00000000)"; the cut assumes at least one vertex.
                    object[] koordinat = (object[])coordinates;
                    for (int i = 0; i < koordinat.Length; i++)
                    {
                        if (_3d)
                            strwkt += (string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F8} {1:F8} {2:F8},", ((double[,])koordinat[i])[0, 0], ((double[,])koordinat[i])[0, 1], ((double[,])koordinat[i])[0, 2]));
                        else
                            strwkt += (string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F8} {1:F8},", ((double[,])koordinat[i])[0, 0], ((double[,])koordinat[i])[0, 1]));
                    }
                    strwkt = strwkt.Remove(strwkt.Length - 1);
                    strwkt += ")";
                } else if (type == "Polygon")
                {
                    if (_3d)
                        strwkt = "POLYGON Z (";
                    else
                        strwkt = "POLYGON (";

                    object[] koordinat = (object[])coordinates;
                    // Each ring is wrapped in its own parentheses followed by a comma, and the
                    // Remove after the loop drops the comma after the last ring.
                    foreach (object[] koordinat_sett in koordinat)
                    {
                        strwkt += "(";
                        for (int i = 0; i < koordinat_sett.Length; i++)
                        {
                            if (_3d)
                                strwkt += (string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F8} {1:F8} {2:F8},", ((System.Double[,])koordinat_sett[i])[0, 0], ((System.Double[,])koordinat_sett[i])[0, 1], ((System.Double[,])koordinat_sett[i])[0, 2]));
                            else
                                strwkt += (string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F8} {1:F8},", ((System.Double[,])koordinat_sett[i])[0, 0], ((System.Double[,])koordinat_sett[i])[0, 1]));
                        }
                        strwkt = strwkt.Remove(strwkt.Length - 1);
                        strwkt += ("),");
                    }
                    strwkt = strwkt.Remove(strwkt.Length - 1);
                    strwkt += ")";
                }
                return strwkt;
            }
        }


        public GeoJsonMetadata metadata { get; set; }

    }


    public class GeoJsonMetadata
    {
        public int srid;
        public string datafangstmetode;
        public int nøyaktighet;
        public int synbarhet;

        public string datafangstMetodeHøyde;
        public int nøyaktighetHøyde;
        public string datafangstDato;
        public double lengde;
        public string høydereferanse;
    }


    /// <summary>
    /// Body of NVDBApi.UpdateObjectProperties and item of GeoJsonFeature.egenskaper; verdi carries
    /// the value as text.
    /// </summary>
    public class GeoJsonEgenskap
    {
        public int vegobjektTypeId;
        public int typeId;
        public string verdi;
    }


    public class GeoJsonFeature
    {
        public int typeId;
        public string datafangstId;
        public GeoJsonGeometry geometri;
        public List<GeoJsonEgenskap> egenskaper;

        public string tag;
    }

    /// <summary>
    /// Body posted by NVDBApi.NewFeatureCollection and the result type of GetFeatureCollection.
    /// </summary>
    public class GeoJsonFeatureCollection
    {
        public  List<GeoJsonFeature> vegobjekter;


    }

    /// <summary>
    /// Body of NVDBApi.UpdateObjectOperation, carrying the op string that method receives.
    /// </summary>
    public class GeoJsonOperasjon
    {
        public  string operasjon;

    }
}
