using System;
using System.Collections.Generic;

namespace JalmeVan
{
    /// <summary>
    /// Innholdet i egenskapen/attributtet på en vegobjekt i NVDB. Ifølge dokumentasjonen til NVDB, så kan en
    /// egenskapstype være Enum, Tekst, Tall, Dato og Geometri. Ifølge vegvesenet kan desimalverdier inngå i større-enn-mindre-enn spørringer med float, mens
    /// Heltallsverdier må være med som heltall i int format.
    /// </summary>
    public class RenviNixEgenskapsType
    {
        public string Beskrivelse { get; set; }
        public string Navn { get; set; }
        public int ObjektID { get; set; }
        public string Type { get; set; }
        public string GeometriType { get; set; }
        public List<RenviNixEnumVerdi> EnumVerdier { get; set; }
        public string SosiNavn { get; set; }
        public double Min { get; set; }
        public double Maks { get; set; }
        public string Viktighet { get; set; }
    }

    public class RenviNixEnumVerdi
    {
        public string Key { get; set; }
        public string Verdi { get; set; }
    }

    /// <summary>
    /// One property value for submission. Id must be an integer string; a value that is empty or
    /// null is left out when the feature is stored.
    /// </summary>
    public class Attributt
    {
        /// <summary>
        /// Id til egenskapen som tilhører RenviNixEgenskapsType.
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// Verdien til egenskapen. Typen verdi må tilsvare TypEgenskap i vegobjekttypen.
        /// Denne verdien sjekkes ikke i koden.
        /// Desimalverdier skal oppgis med punktum som desimaltegn.
        /// </summary>
        public string Verdi { get; set; }
    }

    /// <summary>
    /// One vertex. The fields are plain public fields and are read directly when the feature is
    /// stored.
    /// </summary>
    public class Geopunkt
    {
        /// <summary>
        /// X posisjon for posisjonspunktet i objektet angitt i attributtet GeometryType.
        /// </summary>
        public double X;
        /// <summary>
        /// Y posisjon for posisjonspunktet i objektet angitt i attributtet GeometryType.
        /// </summary>
        public double Y;
        /// <summary>
        /// Høydekoordinat for posisjonspunktet i object angitt i attribuuttet GeometryType.
        /// </summary>
        public double Z;
        /// <summary>
        /// Sier om Heidekoordinat er med eller ikke.
        /// 0 betyr at høydekoordinat ikke er med.
        /// ellers må høydekoordinat ha en verdi.
        /// </summary>
        public int ValidHeight;
        /// <summary>
        /// Polygoner og linjeobjekter kan ha flere separate grenser grupperet i samme objekt. Attributtet LineIndex
        /// letter identifikasjon av tilhørigheten til ulike grupperinger inn i samme objekt.
        /// </summary>
        public int LineIndex;
    }

    /// <summary>
    /// Attributtene riktet mot folk flest som skal skrive kode som benytter JalmeVan
    /// </summary>
    public class RenviNixFeature
    {
        /// <summary>
        /// Attributtene for objektet angitt i TypeID. Typen og navnet til attributtet hentes fra listen
        /// med egenskapstyper gitt av assosiert med vegobjekttypen angitt i TypeID. Se GetEgenskapsTyper()
        /// funksjonskallet med parametrene objektype, MandatoryObjectTypes og ObjectList.
        /// </summary>
        public List<Attributt> Attributter { get; set; }
        /// <summary>
        /// Type geometri som gjelder for objektet.
        /// </summary>
        public GeoType GeometryType { get; set; }
        /// <summary>
        /// Attributt som ikke overføres til NVDB, men følger med i datasettet.
        /// </summary>
        public string Tag { get; set; }
        /// <summary>
        /// Versjon for Datakatalogen ifølge Vegvesenets server.
        /// </summary>
        public string DatakatalogVersjon { get; set; }
        /// <summary>
        /// Vegobjekttype for RenviNixFeature. Typen og navnet til attributtet hentes fra en liste som returneres av GetVegObjektTyper()
        /// Type, navn, og beskrivelse til vegobjekttype kan endre seg etter hvert som datakatalogen endres fra årstid til årstid.
        /// </summary>
        public int TypeID { get; set; }
        /// <summary>
        /// Kommentarfelter finnes for noen objekttyper. Det varierer derfor om det finnes et attributt for Kommentaren hos Vegvesenet.
        /// </summary>
        public string Kommentar { get; set; }
        /// <summary>
        /// Punkter som eller en enkelt koordinat for punkt, linje og polygon-objektene et vegobjekt kan identifiseres med til NVDB.
        /// Typen geometri styres av attributtet GeometryType.
        /// </summary>
        public List<Geopunkt> Geopunkter { get; set; }
        /// <summary>
        /// Dato for innsamling av vegobjektet objektet som denne RenviNixFeature representerer.
        /// </summary>
        public string Maaledato { get; set; }
        /// <summary>
        /// Metode for datainnsamling som finnes i datakatalogen hos vegvesenet.
        /// </summary>
        public string Maalemetode { get; set; }
        /// <summary>
        /// Nøyaktighet for geometrien.
        /// </summary>
        public string Noyaktighet { get; set; }
        /// <summary>
        /// Synbarhet for geometrien.
        /// </summary>
        public string Synbarhet { get; set; }
        /// <summary>
        /// Metode for datainnsamling av høyde.
        /// </summary>
        public string HMaalemetode { get; set; }
        /// <summary>
        /// Nøyaktighet for høyde.
        /// </summary>
        public string HNoyaktighet { get; set; }
        /// <summary>
        /// Vertikalt datum for høydene.
        /// </summary>
        public string VertikalDatum { get; set; }
        /// <summary>
        /// Høydereferanse for 3D flater og punkter og linjeobjekter som ligger inn i dataene til vegvesenet. Det finnes følgende muligheter
        /// for antall høydereferanser: Fot, Topp, Fot og Topp, eller Ukjent
        /// </summary>
        public string HRef { get; set; }
        /// <summary>
        /// Vegvesenet sin referanse til objektet som denne RenviNixFeature representerer.
        /// </summary>
        public string nvdbId { get; set; }
        /// <summary>
        /// Versjonsnummeret til dataelementene som definert i datakatalogen.
        /// </summary>
        public string nvdbVersion { get; set; }
        /// <summary>
        /// Operasjon for objektet.
        /// </summary>
        public string Operation { get; set; }
        /// <summary>
        /// Registreringsid som benyttes med Vegvesenet ved sending av data til publiseringsmottaket.
        /// </summary>
        public string DatafangstId { get; set; }
    }

    /// <summary>
    /// Type id and the tidied type name from the catalogue; Name is null when the id is not in the
    /// catalogue.
    /// </summary>
    public class RenviNixFeatureType
    {
        public int id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// A category. The lower-case id is the name the worker class writes to.
    /// </summary>
    public class RenviNixKategori
    {
        public string Beskrivelse { get; set; }
        public string Navn { get; set; }
        public int id { get; set; }
    }


    public class RenviNixKontraktsomrade
    {
        /// <summary>
        /// Id til kontraktområdet i NVDB (Vegdatabanken).
        /// </summary>
        public int ID { get; set; }
        /// <summary>
        /// Navn til kontraktområdet i NVDB (Vegdatabanken).
        /// </summary>
        public string Navn { get; set; }
        /// <summary>
        /// Nummeret ihøhht datakatalogen for NVDB (Vegdatabanken)
        /// </summary>
        public int Nummer { get; set; }
        /// <summary>
        /// Ihenhold til NVDB:
        /// Nye_kartdata
        /// Fdv
        /// </summary>
        public string Type { get; set; }
    }
}
