/*
 * One road-object-type category, as deserialized in the list returned by NVDBApi.GetKategorier;
 * Startdato stays text.
 */
namespace JalmeVan
{
    public class Kategori
    {
        public string Navn  { get; set; }

        public string KortNavn { get; set; }

        public int ID { get; set; }

        public string Beskrivelse { get; set; }

        public int Sorteringsnummer { get; set; }

        public string Startdato { get; set; }
    }
}
