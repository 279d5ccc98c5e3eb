using System.Configuration;

namespace CydeRex
{
    enum StoreType { LocalStoreOffice, SingleStore, Headquarters }

    static class Settings
    {
        public static class Licensing
        {
            //the install type: 'SS' a single store, 'HQ' headquarters, anything else a local store office
            public static StoreType StoreType {
                get {
                    switch( ConfigurationManager.AppSettings[ "InstallType" ] ) {
                        case "SS": return StoreType.SingleStore;
                        case "HQ": return StoreType.Headquarters;
                        default: return StoreType.LocalStoreOffice;
                    }
                }
            }
        }
    }
}
