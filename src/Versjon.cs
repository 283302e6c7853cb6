/*
 * Holds the version text that NVDBApi.GetVersjon deserializes.
 */
namespace JalmeVan
{
    public class Versjon
    {
        public string versjon { get; set; }

    }
}
