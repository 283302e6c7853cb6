/*
 * Shapes of two write-service replies: the contract's object list, whose elementer carry the type
 * ids GetObjectList looks up, and the ids list a submission returns.
 */
using System.Collections.Generic;

namespace JalmeVan
{
    public class FeatureType
    {
        public int nvdbTypeId { get; set; }
        public string fkbTypeNavn { get; set; }
        public bool nvdbSynlighet { get; set; }
        public bool fkbSynlighet { get; set; }
    }
    public class ObjectList
    {
        public string type { get; set; }
        public List<FeatureType> elementer { get; set; }
    }

    public class SubmissionResult
    {
        public List<string> ids;
    }
}
