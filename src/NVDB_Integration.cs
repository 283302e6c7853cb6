/*
 * Static entry point that forwards every call to one NVDB_WorkerClass instance created from
 * RenviNixSettings' read and write URLs. Because that instance is static, all callers in the
 * process share it, including whatever SetUsrToken, StoreFeature and ClearFeatures pass to it. The
 * methods add nothing of their own; results and exceptions come straight from the worker.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using JalmeVan;
using TerLogger;

namespace JalmeVan
{
    public static class NVDB_Integration
    {
        private static NVDB_WorkerClass NVDBWorker;
        /// <summary>
        /// Runs once, before first use of the class, and logs this assembly's version. If creating
        /// the worker throws, the runtime wraps it in TypeInitializationException and every later
        /// use of the class fails the same way.
        /// </summary>
        static NVDB_Integration()
        {
            NVDBWorker = new NVDB_WorkerClass(RenviNixSettings.ReadUrl, RenviNixSettings.WriteUrl);


            Logger.Info("Initialized JalmeVan version " +  Assembly.GetExecutingAssembly().GetName().Version);
        }

        public static List<RenviNixVegObjektType> GetVegObjektTyper()
        {


            return NVDBWorker.GetVegObjektTyper();

        }

        public static List<RenviNixKontraktsomrade> GetContractarea() 
        {
            return NVDBWorker.GetContractarea();
        }

        public static List<RenviNixEgenskapsType> GetEgenskapsTyper(int ObjektID, bool MandatoryObjectTypes, bool ObjectList)
        {


            return NVDBWorker.GetEgenskapsTyper(ObjektID, MandatoryObjectTypes, ObjectList);

        }

        public static string GetVersjon()
        {
            return NVDBWorker.GetVersjon();
        }

        /// <summary>
        /// StoreFeature and ClearFeatures reach the same worker instance that NewFeatures and
        /// UpdateFeatures use.
        /// </summary>
        public static void StoreFeature(RenviNixFeature Feature)
        {
            NVDBWorker.StoreFeature(Feature);
        }
        public static void ClearFeatures()
        {
            NVDBWorker.ClearFeatures();
        }

        public static List<RenviNixFeature> NewFeatures(string ContractId)
        {
            return NVDBWorker.NewFeatures(ContractId);
        }

        public static FeatureCollectionStatus GetFeatureStatus(string StatusUri)
        {
            return NVDBWorker.GetFeatureStatus(StatusUri);
        }

        /// <summary>
        /// The three flags and the int result pass through unchanged.
        /// </summary>
        public static int UpdateFeatures(string ContractId, bool update_geometry, bool update_properties, bool update_operation)
        {
            return NVDBWorker.UpdateFeatures(ContractId, update_geometry, update_properties, update_operation);
        }

        public static List<RenviNixFeature> GetFeatures(string ContractId, string FeatureCollectionId)
        {
            return NVDBWorker.GetFeatures(ContractId, FeatureCollectionId);
        }


        /// <summary>
        /// The token is handed to the one shared worker, not kept per caller.
        /// </summary>
        public static void SetUsrToken(string token)
        {
            NVDBWorker.SetUsrToken(token);
        }

        public static List<RenviNixFeatureType> GetObjectList(string ContractId)
        {
            return NVDBWorker.GetObjectList(ContractId);
        }

        public static List<RenviNixVeglenke> GetRoadNetwork(double lat_min, double lat_maks, double lon_min, double lon_maks)
        {
            return NVDBWorker.GetRoadNetwork(lat_min, lat_maks, lon_min, lon_maks);
        }

        public static List<RenviNixVeglenke> GetRoadNetwork( string ContractArea)
        {
            return NVDBWorker.GetRoadNetwork(ContractArea);
        }

        public static List<RenviNixVegObjekt> GetRoadObjects(int type, double lat_min, double lat_maks, double lon_min, double lon_maks)
        {
            return NVDBWorker.GetRoadObjects(type, lat_min, lat_maks, lon_min, lon_maks);
        }

        public static List<RenviNixVegObjekt> GetRoadObjects(int type, string Contractarea)
        {
            return NVDBWorker.GetRoadObjects(type, Contractarea);
        }

        public static List<RenviNixKategori> GetKategorier()
        {
            return NVDBWorker.GetKategorier();
        }

     }
}
