/*
 * Loads two service base URLs for reading and writing road data, and declares the object shapes
 * that JSON from those services is mapped into. RenviNixSettings starts from built-in default
 * URLs. On first use it finds an installation data directory through the registry, reads a list of
 * system directories from DdsMain.ini and replaces the defaults with any values found in a
 * MarketConfiguration.ini in those directories. The remaining classes and the GeoType enum only
 * carry data.
 */
using System.Text;
using TerLogger;
using RestSharp;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace JalmeVan
{
    public static class RenviNixSettings
    {
        [DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileString")]
        static extern uint GetPrivateProfileString(
                string lpAppName,
                string lpKeyName,
                string lpDefault,
                StringBuilder lpReturnedString,
                int nSize,
                string lpFileName);
        /// <summary>
        /// Returns the INI value, or defaultValue when the call copies no characters. A key that is
        /// present but empty therefore also yields defaultValue.
        /// </summary>
        static string GetIniFileValue(string iniFile, string section, string name, string defaultValue)
        {
            // The API truncates values longer than this buffer, so at most 1999 characters plus
            // the terminator come back.
            var returnString = new StringBuilder(2000);
            // GetPrivateProfileString returns the number of characters copied, so 0 means the key
            // was missing or empty.
            if (GetPrivateProfileString(section, name, defaultValue, returnString, returnString.Capacity, iniFile) > 0) 
            { 
                return returnString.ToString();
            }
            return defaultValue;
        }

        public static string ReadUrl { get; set; } = "https://nvdbapiles.atlas.vegvesen.no";
        public static string WriteUrl { get; set; } = "https://datafangst.api.vegvesen.no";

        /// <summary>
        /// Runs once, before ReadUrl or WriteUrl is first used, and after the property initializers
        /// have set the defaults. Any failure here is logged and leaves whichever values were
        /// already set. Examples are a missing registry key, where key is null and the GetValue
        /// call throws, or a listed directory that does not exist.
        /// </summary>
        static RenviNixSettings()
        {
            try
            {
                //Look for url path in MarketConfiguration.ini
                int version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Major;
                // The registry path includes the executing assembly's major version, so version 5
                // reads a key ending in Terrain\5.
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Misazo\Terrain\{version}"))
                {
                    string dataDir = ((string)key.GetValue("IniFileLocation"));
                    // If DdsMain.ini has no SysDir, the fallback path is built from the same major
                    // version, for example dds5 for version 5.
                    string sysDir = GetIniFileValue( Path.Combine(dataDir, "DdsMain.ini"), "FileLocations", "SysDir", $@"C:\gemini\dds{version}\sys\market\nor");
                    // SysDir may list several directories separated by semicolons, for example
                    // C:\a;C:\b gives two directories, and each is searched in turn.
                    var result = sysDir.Split(';');
                    foreach (string dir in result)
                    {
                        string[] files = Directory.GetFiles(dir);
                        foreach (string file in files)
                        {
                            // The file name is compared without regard to case, so
                            // marketconfiguration.ini also matches.
                            if (String.Equals(Path.GetFileName(file), "MarketConfiguration.ini", StringComparison.CurrentCultureIgnoreCase))
                            {
                                string section = "ServerUrls";
                                ReadUrl = GetIniFileValue(file, section, "NVDB", ReadUrl);
                                WriteUrl = GetIniFileValue(file, section, "Datafangst", WriteUrl);
                                // This break only stops the file loop of the current directory. A
                                // MarketConfiguration.ini in a later directory can still override
                                // the URLs. Because the current URL is passed as the default, a
                                // later file that lacks a key keeps the earlier value.
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Error loading RenviNixSettings: ", e);
            }
        }
    }

    /// <summary>
    /// Flat record with one property per value and no nested objects. Names prefixed geometri_ and
    /// geometri_kvalitet_ sit side by side with the other fields.
    /// </summary>
    public class RenviNixVeglenke
    {
        public string href { get; set; }
        public string metadata_startdato { get; set; }
        public int metadata_returnert { get; set; }
        public string veglenkeid { get; set; }
        public double startposisjon { get; set; }
        public double sluttposisjon { get; set; }
        public string kortform { get; set; }
        public string topologiniva { get; set; }
        public string topologiniva_tekst { get; set; }
        public string felt { get; set; }
        public string retning { get; set; }
        public string medium { get; set; }
        public int geometri_temakode { get; set; }
        public string startnode { get; set; }
        public string sluttnode { get; set; }
        public string geometri_wkt { get; set; }
        public int geometri_srid { get; set; }
        public int geometri_kvalitet_metode { get; set; }
        public double geometri_kvalitet_noyaktighet { get; set; }
        public double geometri_kvalitet_hoydenoyaktighet { get; set; }
        public double geometri_kvalitet_maksimaltavvik { get; set; }
        public int geometri_kvalitet_synbarhet { get; set; }
        public string geometri_datafangstdato { get; set; }
        public int geometri_kommune { get; set; }
        public double strekningslengde { get; set; }
        public string typeveg { get; set; }
    }

    /// <summary>
    /// Holds the property list, type, id, WKT geometry and start and end dates of one road object
    /// in a single flat object.
    /// </summary>
    public class RenviNixVegObjekt
    {
        public List<Egenskap> Egenskaper { get; set; }
        public int TypeID { get; set; }
        public string TypeNavn { get; set; }
        public int ObjektID { get; set; }
        public string geometri_wkt { get; set; }
        public string Startdato { get; set; }
        public string Sluttdato { get; set; }
    }

    public class RenviNixVegObjektType
    {
        public string Beskrivelse { get; set; }
        public string Navn { get; set; }
        public int ID { get; set; }

        public List<RenviNixKategori> Kategorier { get; set; }
    }

    // Classes describing json returned from nvdb
    public class Token
    {
        /// <summary>
        /// Public fields rather than properties, unlike the other classes here.
        /// </summary>
        public string tokenId;
        public string successUrl;
    }


    /// <summary>
    /// One validation message, whose Location points at the contract, feature collection, feature
    /// and line it concerns.
    /// </summary>
    public class ValidationIssue
    { 
      public string Code { get; set; }

      public ValidationIssueLocation Location { get; set; }

      public string Message { get; set; }

      public string Severity { get; set; }

    }

    public class ValidationIssueLocation
    { 
        public string ContractId { get; set; }

        public string FeatureAlias { get; set; }

        public string FeatureCollectionId { get; set; }

        public string FeatureId { get; set; }

        public int FeatureTypeId { get; set; }

        public int LineNo { get; set; }
    }

    public class Neste
    {
        public string start { get; set; }
        public string href { get; set; }
    }

    /// <summary>
    /// Shared by Veglenkesekvens, Vegnett and VegObjekter. It holds a count and a Neste with a
    /// start value and an href.
    /// </summary>
    public class Metadata
    {
        public int returnert { get; set; }
        public Neste neste { get; set; }
    }

    /// <summary>
    /// Several property names contain ø and å, so any mapping by JSON property name has to match
    /// those exact characters.
    /// </summary>
    public class Kvalitet
    {
        public int målemetode { get; set; }
        public double nøyaktighet { get; set; }
        public double nøyaktighetHøyde { get; set; }
        public double maksimaltAvvik { get; set; }
        public int synbarhet { get; set; }
    }

    public class Geometri
    {
        public string wkt { get; set; }
        public int srid { get; set; }
        public Kvalitet kvalitet { get; set; }
        public string datafangstdato { get; set; }
        public int temakode { get; set; }
        public int kommune { get; set; }
        public string medium { get; set; }
    }

    public class SuperStedFesting
    {

        public string retning { get; set; }
    }
    /// <summary>
    /// Nests Metadata, SuperStedFesting and Geometri, which in turn nests Kvalitet.
    /// </summary>
    public class Veglenkesekvens
    {
        public int veglenkesekvensid { get; set; }
        public string href { get; set; }

        public Metadata metadata { get; set; }
        public int veglenkenummer { get; set; }
        public double startposisjon { get; set; }
        public double sluttposisjon { get; set; }
        public string kortform { get; set; }
        public string topologinivå { get; set; }
        public string felt { get; set; }
        public SuperStedFesting superstedfesting { get; set; }
        public bool konnekteringslenke { get; set; }
        public Geometri geometri { get; set; }
        public string startnode { get; set; }
        public string sluttnode { get; set; }
        public double lengde { get; set; }
        public string typeVeg { get; set; }
    }

    public class Vegnett
    {
        public List<Veglenkesekvens> Objekter { get; set; }
        public Metadata metadata { get; set; }
    }

    public class Type
    {
        public int id { get; set; }
        public string navn { get; set; }
    }

    public class ObjectMetadata
    {
        public Type type { get; set; }
        public string startdato { get; set; }
        public string sluttdato { get; set; }
    }

    public class Egenskap
    {
        public string Navn { get; set; }
        public string Verdi { get; set; }
    }

    public class VegObjekt
    {
        public int id { get; set; }
        public List<Egenskap> egenskaper { get; set; }
        public Geometri geometri { get; set; }
        public ObjectMetadata metadata { get; set; }
    }

    public class VegObjekter
    {
        public List<VegObjekt> objekter { get; set; }
        public Metadata metadata { get; set; }
    }

    public class VegObjektType
    {
        public string Beskrivelse { get; set; }
        public string Navn { get; set; }
        public int ID { get; set; }
        public string objektliste_Dato { get; set; }
        public List<EgenskapsType> egenskapstyper { get; set; }
        public List<Kategori> kategorier { get; set; }
    }

    /// <summary>
    /// Because unknown is 0, a GeoType field that was never assigned reads as unknown.
    /// </summary>
    public enum GeoType
    {
        unknown = 0,
        geoPOINT = 1,
        geoLINE = 2,
        geoPOLYGON = 3,
    }
}
