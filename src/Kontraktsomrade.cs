/*
 * One contract area in the list that NVDBApi.GetContractarea deserializes.
 */
using System;

namespace JalmeVan
{
    public class Kontraktsområde
    {
        public int ID { get; set; }

        public string Navn { get; set; }

        public int Nummer { get; set; }

        public string Type { get; set; }


    }
}
