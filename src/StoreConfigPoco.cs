namespace CydeRex.Biz.Poco
{
    //a row of StoreConfig
    class StoreConfigPoco
    {
        public short StoreId { get; set; }
    }
}
