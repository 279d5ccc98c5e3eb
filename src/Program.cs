/*
 * Builds one tab-separated price file per store from the application database and a sales
 * warehouse, copies each file into a dated archive folder, then uploads it with WinSCP. Main
 * checks the store type and the upload settings, and fills the static connection builders and
 * pricing options. DoWork reads those, so they must be set before it runs. DoWork opens one
 * connection, resolves the store list, and Export then runs ExportPrice, CopyToArchive and Upload
 * in that order for each store. Prices pass through Adjust, which applies the configured increase
 * and then Round's cent-ending rule.
 */
using Dapper;
using NLog;
using CydeRex.Biz.Poco;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Dynamic;
using System.IO;
using System.Linq;
using WinSCP;

namespace CydeRex
{
    class Program
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set in Main from the connection profile. Besides opening the connection, its
        /// InitialCatalog is substituted for the application-database name in the export query.
        /// </summary>
        private static SqlConnectionStringBuilder _appDb = null;
        /// <summary>
        /// Used only for its InitialCatalog, which qualifies the warehouse tables and function in
        /// the export query.
        /// </summary>
        private static SqlConnectionStringBuilder _dwDb = null;
		/// <summary>
		/// Stored as a fraction once Main has parsed it. A setting of 10 becomes 0.10, and it stays
		/// 0 when the setting is blank, so Adjust adds nothing.
		/// </summary>
		private static decimal _priceIncreasePercent = 0M;
        /// <summary>
        /// Raw comma-separated department ids. ExportPrice parses them for each store, and an empty
        /// value adds no department filter.
        /// </summary>
        private static string _excludeDepartments = "";

        /// <summary>
        /// Returns -1 when the mutex is not acquired, when the install type is rejected, or when
        /// any step throws. Otherwise it returns DoWork's result.
        /// </summary>
        static int Main(string[] args)
        {
			using( var c = new ConsoleApp(args) ) {
				try {
                    if( !c.AcquireMutex() )
                        return -1;

                    if (Settings.Licensing.StoreType == StoreType.LocalStoreOffice) {
                        _log.Info("ExportInstacart only works for InstallType 'SS' or 'HQ'");
                        return -1;
                    }

					// Used only to name the config file in log and error messages.
					var filename = c.Assembly.ManifestModule.Name + ".config";

					// Only host, user and password are checked here. FtpProtocol is parsed later
					// in Upload, so a missing or invalid value fails at the first upload.
					if( string.IsNullOrWhiteSpace( ConfigurationManager.AppSettings[ "FtpHost" ] ) )
                        throw new ArgumentException( "'FtpHost' not set in " + filename );
                    if( string.IsNullOrWhiteSpace( ConfigurationManager.AppSettings[ "FtpUser" ] ) )
                        throw new ArgumentException( "'FtpUser' not set in " + filename );
                    if( string.IsNullOrWhiteSpace( ConfigurationManager.AppSettings[ "FtpPass" ] ) )
                        throw new ArgumentException( "'FtpPass' not set in " + filename );

					// Parsed with decimal.Parse, so a non-numeric value throws and ends the run
					// through HandleException with -1.
					var priceIncreasePercentObj = ConfigurationManager.AppSettings[ "PercentIncreasePercent" ];
					if( !string.IsNullOrWhiteSpace( priceIncreasePercentObj ) ) {
						_priceIncreasePercent = decimal.Parse( priceIncreasePercentObj );
						_log.Debug( $"prices will be increased by {_priceIncreasePercent:g0}%" );
						// Logged as a percentage first, then scaled. For example, 5 becomes 0.05
						// for Adjust.
						_priceIncreasePercent = _priceIncreasePercent * 0.01M;
					} else
						_log.Debug( "'PercentIncreasePercent' not set in " + filename + ", prices will not be increased" );

                    var excludeDepartments = ConfigurationManager.AppSettings["ExcludeDepartments"];
                    if( !string.IsNullOrWhiteSpace( excludeDepartments ) ) {
                        _excludeDepartments = excludeDepartments;
                        _log.Debug( "excluding departments {0}", _excludeDepartments );
                    } else {
                        _log.Debug( "'ExcludeDepartments' not set in " + filename );
                    }

					// PersistSecurityInfo keeps the credentials in ConnectionString when it is
					// read back for SqlConnection.
					_appDb = new SqlConnectionStringBuilder { PersistSecurityInfo = true, ConnectionString = CTS.Data.DataController.ConnectionProfile.Connections[ CTS.Data.DataController.DefaultConnection.Name ].ConnectString };
					_dwDb = new SqlConnectionStringBuilder { PersistSecurityInfo = true, ConnectionString = CTS.Data.DataController.ConnectionProfile.Connections[ "Dw" ].ConnectString };

                    // Runs only after every static setting above has been filled.
                    return DoWork();
                } catch( Exception ex ) {
                    c.HandleException(ex);
                    return -1;
                }
            }
        }

		/// <summary>
		/// Splits a multi-unit price into a unit price, raises it by the configured percent,
		/// multiplies back and then applies Round. For example, 5.00 for 2 at 10% gives a unit
		/// price of 2.50, an increase of 0.25 and 2.75, hence 5.50, which Round turns into 5.55.
		/// </summary>
		private static decimal Adjust( decimal priceAmt, decimal priceMult ) {
			// Each intermediate value is rounded to cents, so the rebuilt total can differ from
			// the input even with no increase. For example, 1.00 for 3 gives 0.33 and then 0.99.
			var unitPrice = decimal.Round( priceAmt / priceMult, 2 );
			var increase = decimal.Round( _priceIncreasePercent * unitPrice, 2 );
			var newUnitPrice = unitPrice + increase;
			var newPriceAmt = decimal.Round( priceMult * newUnitPrice, 2 );
			return Round( newPriceAmt );
		}

        /// <summary>
        /// Copies the file into ArchiveDir/year/MM-MMM, creating each level as needed. File.Copy is
        /// called without overwrite, so it throws if a file of the same name is already in that
        /// month's folder.
        /// </summary>
        private static void CopyToArchive( string file ) {
            var archiveDir = ConfigurationManager.AppSettings["ArchiveDir"];
            if (!Directory.Exists(archiveDir)) {
                Directory.CreateDirectory(archiveDir);
                _log.Debug("  created {0}", archiveDir);
            }

			// Uses today's date for the folders, not the timestamp in the file name.
			var timestamp = DateTime.Today;

            //year
            var year = $"{timestamp.Year:0000}";
            archiveDir = Path.Combine(archiveDir, year);
            if (!Directory.Exists(archiveDir)) {
                Directory.CreateDirectory(archiveDir);
                _log.Debug("  created {0}", archiveDir);
            }

            //month
            var month = $"{timestamp:MM}-{timestamp:MMM}";
            archiveDir = Path.Combine(archiveDir, month);
            if (!Directory.Exists(archiveDir)) {
                Directory.CreateDirectory(archiveDir);
                _log.Debug("  created {0}", archiveDir);
            }

			//copy
			var fi = new FileInfo( file );
			var destFile = Path.Combine( archiveDir, fi.Name );
			File.Copy( fi.FullName, destFile );
			_log.Debug( "  copied {0} -> {1}", fi.FullName, destFile );
		}

		/// <summary>
		/// Shares one open application-database connection between store resolution and every
		/// store's export, and always returns 0 when nothing throws.
		/// </summary>
		private static int DoWork() {
			using( var cn = new SqlConnection( _appDb.ConnectionString ) ) {
				cn.Open();
				var storeIds = GetStoreIds( cn );
				Export( storeIds, cn );
			}

			return 0;
		}

		/// <summary>
		/// One timestamp is taken per run, so all store files from a run share it. For example,
		/// store 12 gets a name ending in _Price_000012_ followed by that timestamp.
		/// </summary>
		private static void Export( List<int> storeIds, SqlConnection cn ) {
            var exportDir = ConfigurationManager.AppSettings[ "ExportDir" ];
            if( !Directory.Exists( exportDir ) ) {
                Directory.CreateDirectory( exportDir );
                _log.Debug( "created {0}", exportDir );
            }

            var i = 0;
            var timestamp = $"{DateTime.Now:yyyy-MM-dd_HHmmss}";
			foreach( var storeId in storeIds ) {
				i++;

				//build output filename
                var filePath = GetOutputFilePath(exportDir, $"Instacart_Price_{storeId:000000}", timestamp);
				// Archiving must precede Upload, because Upload passes remove=true to PutFiles,
				// which deletes the local file after a successful transfer.
				_log.Debug( "  exporting store {0} ({1}/{2}), to {3}", storeId, i, storeIds.Count, filePath );

				//export
				ExportPrice( storeId, filePath, cn );

				//copy to archive
				CopyToArchive( filePath );

				//FTP
			    Upload(filePath);
			}
        }

        /// <summary>
        /// Produces the negative day offset for the movement window. A blank setting gives -365,
        /// "30" gives -30, and "-30" first becomes "--30" and is then collapsed back to -30.
        /// </summary>
        private static string GetMovementDays() {
            var movementDays = "-365";
            if( !string.IsNullOrWhiteSpace( ConfigurationManager.AppSettings[ "MovementDays" ] ) )
                movementDays = "-" + ConfigurationManager.AppSettings[ "MovementDays" ];
            movementDays = movementDays.Replace( "--", "-" );
            return movementDays;
        }

        /// <summary>
        /// Writes one store's rows, pairing each item's adjusted normal price with the lowest
        /// active batch price for its UPC.
        /// </summary>
        private static void ExportPrice( int storeId, string path, SqlConnection cn) {

            // For each UPC in a current batch, this nets any coupon price out of the batch price
            // and computes a unit price. RANK keeps the cheapest rows, and ties keep more than one
            // row per UPC.
            var priceSql = @"
declare @today as date = getdate()

;with cte as (
	select
		pbh.BatchId
		,REPLACE(pbh.Description, '|', '~') AS Description
		,LEFT(CONVERT(VARCHAR(100), pbh.StartDate, 120), 10) AS StartDate
		,LEFT(CONVERT(VARCHAR(100), pbh.EndDate, 120), 10) AS EndDate
		,pbd.UPC
		,pbd.BatchPriceMethod
		,CASE
			WHEN pbd.BatchDealQty = 0 THEN 1
			ELSE pbd.BatchDealQty
		END AS PriceMult
		,CASE
			WHEN ppcoup.Price IS NOT NULL THEN pbd.BatchSpecialPrice - ppcoup.Price
			ELSE pbd.BatchSpecialPrice
		END AS PriceAmt
		,CASE
			WHEN ISNULL(pbd.BatchMultiPriceGroup,0) = 0 THEN '         '
			ELSE CAST(pbd.BatchMultiPriceGroup AS VARCHAR(10))
		END AS MixMatchCode
		,ppcoup.UPC as CoupUpc
		,ppCoup.PriceMethod as CoupPm
	from
		ProductBatchHeader pbh
	inner join ProductBatchDetail pbd on
		pbd.BatchId = pbh.BatchId
	left outer join ProductPrice ppcoup ON
		ppcoup.UPC = pbd.CouponUPC
		AND ppcoup.StoreId = {{storeId}}
		AND ppcoup.PriceType = 'N'	
	where
		pbh.StartDate <= @today
		and pbh.EndDate >= @today
		and pbd.BatchPriceMethod IN ('A', 'B')
		and (ppcoup.PriceMethod IS NULL OR ppcoup.PriceMethod IN ('A'))
		and (ppcoup.DealQty IS NULL OR RIGHT(CAST(ppcoup.DealQty AS VARCHAR(2)),1) = '1')
)
,cte2 as (
	select
		cte.*
		,cast(PriceAmt / PriceMult as decimal(18,3)) as UnitPrice
	from
		cte
)
,cte3 as (
	select
		cte2.*
		,RANK() OVER (PARTITION BY Upc ORDER BY UnitPrice ASC) AS Rank  
	from
		cte2
)
select 
	* 
from 
	cte3 
where 
	Rank = 1
order by
	Upc
";
            // The store id is inlined as text. It is only used to match coupon prices for this
            // store.
            priceSql = priceSql.Replace("{{storeId}}", $"{storeId:g0}");

            // Loaded once per store and later searched by UPC for every exported item.
            var batchPriceData = cn.Query<LowBatchPrice>( priceSql, commandTimeout: 0 ).ToList();

			// Main item query. It keeps products with positive warehouse movement inside the
			// window and takes the brand up to the first slash. A deposit is attached by matching
			// the last four digits of a deposit UPC (9999 or below) to the register's UserData2.
			// Status 2 items need an active seasonal tag, and status 3 items need
			// ExcludeDiscontinued to be 'N'.
			var sql = @"declare @days int = {{movement_days}}
declare @today DATE = getdate()
declare @minDateKey int = {{dwdb}}.dbo.fn_DateToDateKey(dateadd(dd, @days, @today))

;with cteMovement as (
	select
		dsf.store_key
		,p.Upc
		,sum(dsf.sales_quantity) as tot_sales_quantity
	from
		{{dwdb}}..daily_sales_fact dsf
	inner join {{dwdb}}..product_dim p on
		p.product_key = dsf.product_key
	where
		dsf.trans_date_key >= @minDateKey
	group by
		dsf.store_key
		,p.upc
)
,cteSeasonalGroups as (
	select
		Upc
		,COUNT(t.TagId) as ActiveSeasonalGroupCount
	from 
		{{appdb}}..ProductTag pt 
	inner join {{appdb}}..Tag t on
		t.TagId = pt.TagId
		and t.IsActive = 1
	where
		t.TagGroup = @seasonalGroupType
	group by
		pt.Upc
)
,cteBrand as (
			select
				BrandId
				,case
					when charindex('/', BrandName) = 0 then BrandName
					else left(BrandName, charindex('/', BrandName) - 1) 
				end as BrandName
			from
				{{appdb}}..Brand b
)
,cteDeposit as (
	select 
		cast(right(p.upc,4) as smallint) as UserData2
		,ppdep.Price as DepositAmt
	from
		Product p
	inner join ProductPrice ppdep on
		p.upc = ppdep.UPC
		and ppdep.PriceType = 'N'
		and ppdep.StoreId = {{storeId}}
	where
		p.ProductType = '1'
		and cast(p.Upc as bigint) <= 9999
)
select
	sc.StoreId
	,p.Upc
	,b.BrandName
	,RTRIM(LTRIM(REPLACE(p.BrandItemDescription, '|', ' '))) as ItemDescr
	,p.ProductSize as SizeMsr
	,p.ProductUom as UomCd
	,case when ps.TaxA = 1 then 1 else 0 end as TaxAFlg
	,case when ps.FoodStamp = 1 then 1 else 0 end as FoodStampFlg
	,case when reg.WeightPriceRequired = 1 then 1 else 0 end as ScaleItemFlg

	-- base price
	,CAST(ppn.Price AS DECIMAL(18,2)) as BasePriceAmt
	,ppn.DealQty as BasePriceMult

	-- movement
	,ISNULL(cteMovement.tot_sales_quantity, 0) as Movement

	-- deposit
	,ISNULL(cteDeposit.DepositAmt, 0.00) as DepositAmt

	-- departments
	,p.DepartmentId as DeptId
	,d.DepartmentName
	,md.MajorDepartmentId
	,md.MajorDepartmentName

	-- not exported, but use to output 'lb' or 'each'
	,reg.WeightPriceRequired

from
	{{appdb}}..Product p
cross join 
	{{appdb}}..StoreConfig sc
inner join cteBrand b on
	b.BrandId = p.BrandId
inner join {{appdb}}..ProductPrice ppn ON
	ppn.StoreId = sc.StoreId
	and ppn.Upc = p.Upc
	and ppn.PriceType = 'N'
	and ppn.PriceMethod in ('A', 'B')
inner join {{appdb}}..ProductStore ps on
	ps.Upc = p.Upc
	and ps.StoreId = sc.StoreId
	and ps.POSValid = 1
	and ps.TaxF = 1
inner join {{appdb}}..Register4680 reg on
	reg.StoreID = sc.StoreId
	and reg.UPC = p.Upc
inner join {{appdb}}..Department d on
	d.DepartmentId = p.DepartmentId
inner join {{appdb}}..MajorDepartment md on
	md.MajorDepartmentId = d.MajorDepartmentId
inner join cteMovement on
	cteMovement.store_key = sc.StoreId
	and cteMovement.upc = p.Upc
left outer join cteSeasonalGroups on
	cteSeasonalGroups.UPC = p.Upc
left outer join cteDeposit on
	cteDeposit.UserData2 = reg.UserData2
where
	(p.ProductStatus <> '2' OR (p.ProductStatus = '2' AND cteSeasonalGroups.ActiveSeasonalGroupCount > 0))
	and (p.ProductStatus <> '3' OR (p.ProductStatus = '3' AND 'N' = @excludeDisco))
	and cteMovement.tot_sales_quantity > 0
	and sc.StoreId = {{storeId}}";

            // These replacements inline database names and numbers. The seasonal group,
            // discontinued flag and department list travel as Dapper parameters instead.
            sql = sql.Replace("{{appdb}}", _appDb.InitialCatalog);
            sql = sql.Replace("{{dwdb}}", _dwDb.InitialCatalog);
            sql = sql.Replace("{{storeId}}", $"{storeId:g0}");
            sql = sql.Replace("{{movement_days}}", GetMovementDays());

            // A null setting is sent as an empty string, which matches no TagGroup unless one is
            // empty.
            var seasonalGroup = ConfigurationManager.AppSettings["SeasonalGroupType"];

            var excludeDisco = ConfigurationManager.AppSettings["ExcludeDiscontinued"];

            // Blank entries between commas are skipped, and a non-numeric entry makes
            // Convert.ToInt32 throw.
            var excludeDepartmentIds = new List<int>();
            if( !string.IsNullOrWhiteSpace(_excludeDepartments)) {
                foreach( var dept in _excludeDepartments.Split( ',' ) ) {
                    if( string.IsNullOrWhiteSpace( dept ) )
                        continue;
                    excludeDepartmentIds.Add( Convert.ToInt32( dept ) );
                }
                // Dapper expands a list parameter used with "in" into one parameter per id. The
                // clause is appended only when the setting is non-empty.
                sql += "\r\n\tand p.DepartmentId not in @excludeDepartments";
            }

			// The file is opened in append mode, so the header is written only when the file did
			// not already exist.
			var addHeader = !File.Exists( path );
            using (var sw = new StreamWriter(path, true)) {

                if (addHeader)
                    sw.WriteLine("StoreNmbr" +
						'\t' + "Upc" +
						'\t' + "Brand" +
						'\t' + "Description" + 
						'\t' + "Size" +
						'\t' + "Uom" +
						'\t' + "TaxA" +
						'\t' + "FoodStamp" +
						'\t' + "ScaleItem" +
						'\t' + "NormalPriceAmt" + 
						'\t' + "NormalPriceMult" +
                        '\t' + "Movement" +
						'\t' + "Deposit" +
						'\t' + "SubdeptNmbr" +
						'\t' + "SubdeptName" +
						'\t' + "DeptNmbr" +
						'\t' + "DeptName" +
						'\t' + "SaleUnit" +
						'\t' + "SalePrice" +
						'\t' + "SaleStartAt" +
                        '\t' + "SaleEndAt"
                    );

				// The result is used as dynamic rows, and the writes below read each row by
				// position with ElementAt. The order of the select list must therefore match the
				// order of the output columns.
				var items = cn.Query( sql, new {
					seasonalGroupType = seasonalGroup ?? "",
					excludeDisco = excludeDisco ?? "",
					excludeDepartments = excludeDepartmentIds
				}, commandTimeout: 0 );
				var recCount = 0;
                foreach (IDictionary<string, object> item in items) {
					var i = 0;
                    // Each column read advances i, so adding or removing a select column shifts
                    // every later field.
                    sw.Write("{0:f0}" + '\t', item.ElementAt(i++).Value);    //StoreNmbr
					var upc = $"{item.ElementAt( i++ ).Value}";
                    sw.Write("{0}" + '\t', upc);    //Upc
                    sw.Write("{0}" + '\t', item.ElementAt(i++).Value);   //Brand
                    sw.Write("{0}" + '\t', item.ElementAt(i++).Value);   //Description
                    sw.Write("{0:f3}" + '\t', item.ElementAt(i++).Value);   //Size
                    var uom = $"{item.ElementAt( i++ ).Value}";
                    sw.Write("{0}" + '\t', uom);
                    sw.Write("{0:f0}" + '\t', item.ElementAt(i++).Value);   //TaxA
                    sw.Write("{0:f0}" + '\t', item.ElementAt(i++).Value);   //FoodStamp
                    sw.Write("{0:f0}" + '\t', item.ElementAt(i++).Value);   //ScaleItem
                    // The base price and multiple are read as decimals so that Adjust and the zero
                    // check work on them.
                    var priceAmt = Convert.ToDecimal( item.ElementAt( i++ ).Value );
					var priceMult = Convert.ToDecimal( item.ElementAt( i++ ).Value );
					// A zero multiple is replaced with 1 before the divisions in Adjust and below.
					if( priceMult == 0M ) {
						priceMult = 1;
						_log.Info( "{0} price mult is zero, overriding with 1", upc );
					}
					// Both the written normal price and the sale comparison use the adjusted
					// price.
					var priceAmtNew = Adjust( priceAmt, priceMult );
					// Rounded to three places for comparison with the adjusted batch unit price.
					var unitPriceNew = decimal.Round( priceAmtNew / priceMult, 3 );
					sw.Write( "{0:f2}" + '\t', priceAmtNew );
                    sw.Write("{0:f0}" + '\t', priceMult);
                    sw.Write("{0:f2}" + '\t', item.ElementAt(i++).Value);   //Movement
                    sw.Write("{0:f2}" + '\t', item.ElementAt(i++).Value);   //Deposit
                    // The subdepartment columns receive DepartmentId and DepartmentName, and the
                    // department columns receive the major department id and name.
                    sw.Write("{0:f0}" + '\t', item.ElementAt(i++).Value);   //SubdeptNmbr
                    sw.Write("{0:f0}" + '\t', item.ElementAt(i++).Value);   //SubdeptName
                    sw.Write("{0}" + '\t', item.ElementAt(i++).Value);   //DeptNmbr
                    sw.Write("{0:f2}" + '\t', item.ElementAt(i++).Value);   //DeptName

					var unit = "each";
					// An item is marked "lb" when the register requires a weight price, or when
					// its UPC starts with 002, ends with 00000 and has an LB unit of measure.
					// Otherwise it is marked "each".
					var isWeighedItem = Convert.ToBoolean( item.ElementAt( i++ ).Value );
					if( isWeighedItem )
						unit = "lb";
					else if( upc.StartsWith( "002" ) && upc.EndsWith( "00000" ) && uom.ToUpper() == "LB" )
						unit = "lb";
					sw.Write( "{0}" + '\t', unit );    //SaleUnit

					//synthetically create a 'sale price' for each item so that Instacart will show our price when we
					//put an item on sale (even if that sale is one of our weekly specials).
					//default to current price in case we fail to do it
					var batchPrice = batchPriceData.FirstOrDefault( lp => lp.Upc == upc );
					// Stays 0 when no batch row matches the UPC, which prevents the sale columns
					// from being written.
					decimal batchPriceFinal = 0;
					// The batch unit price goes through Adjust with a multiple of 1, so it gets
					// the same increase and cent ending as the normal price.
					if( batchPrice != null )
						batchPriceFinal = Adjust( batchPrice.UnitPrice, 1 );

					// A sale is written only when it beats the adjusted normal unit price. For
					// example, a batch price of 1.85 against a normal price of 1.99 is written,
					// while 1.99 against 1.99 is not.
					if( batchPriceFinal > 0 && batchPriceFinal < unitPriceNew ) {
						sw.Write( "{0:f3}" + '\t', batchPriceFinal );    //SalePrice
						sw.Write( "{0:MM/dd/yyyy}" + '\t', batchPrice.StartDate);    //SaleStartAt
						sw.Write( "{0:MM/dd/yyyy}", batchPrice.EndDate);    //SaleEndAt
                    } else {
                        // Together with the tab after SaleUnit, these two tabs leave three empty
                        // fields under the three sale headers.
                        sw.Write("{0}{0}", '\t'); //SalePrice, SaleStartAt, SaleEndAt
                    }

                    sw.Write("\r\n");
                    recCount++;
                }
                _log.Debug("    {0:n0} items exported for store {1}", recCount, storeId);
            }
        }

        /// <summary>
        /// Uses the comma-separated Stores setting when present, skipping blank entries. Otherwise
        /// it takes every StoreConfig row whose SoftwareVersion is not HQ, ordered by StoreId.
        /// </summary>
        private static List<int> GetStoreIds(SqlConnection cn) {
            var storeIds = new List<int>();

            // A non-numeric entry makes Convert.ToInt32 throw and ends the run.
            if( !string.IsNullOrWhiteSpace( ConfigurationManager.AppSettings[ "Stores" ] ) ) {
                var parts = ConfigurationManager.AppSettings[ "Stores" ].Split( ',' );
                foreach( var p in parts ) {
                    if( string.IsNullOrWhiteSpace( p ) ) {
                        continue;
                    }

                    storeIds.Add( Convert.ToInt32( p ) );
                }
            } else {
                //export all non-HQ stores
                var stores = cn.Query<StoreConfigPoco>( "SELECT * FROM StoreConfig WHERE SoftwareVersion<>'HQ' ORDER BY StoreId" ).ToList();
                foreach( var s in stores )
                    storeIds.Add( s.StoreId );
            }

            return storeIds;
        }

		/// <summary>
		/// Moves the last cent digit to a price ending. Digits 0–4 become 5 and 6–8 become 9, while
		/// 5 and 9 stay. For example, 3.42 gives 3.45, 3.47 gives 3.49, and 3.45 is unchanged.
		/// </summary>
		private static decimal Round( decimal priceAmt ) {
			var amtStr = $"{priceAmt:n2}";
			// Takes the final character of the two-decimal "n2" text, which is the hundredths
			// digit.
			var lastCent = Convert.ToInt32( amtStr.Substring( amtStr.Length - 1, 1 ) );
			var newCent = 0;
			if( lastCent >= 0 && lastCent <= 4 )
				newCent = 5;
			else if( lastCent >= 6 && lastCent <= 8 )
				newCent = 9;

			// When newCent is 0, because the digit was 5 or 9, the input is returned untouched.
			var finalPriceAmt = priceAmt;
			if( newCent > 0 )
				finalPriceAmt = decimal.Parse( $"{amtStr.Substring( 0, amtStr.Length - 1 )}{newCent}" );
			return finalPriceAmt;
		}

        /// <summary>
        /// Joins the directory with name_timestamp.txt.
        /// </summary>
        private static string GetOutputFilePath(string dir, string name, string timestamp) {
            var file = $"{name}_{timestamp}.txt";
            return Path.Combine(dir, file);
        }

        /// <summary>
        /// Opens a new session for each file and uploads it under FtpDir. Failures are logged and
        /// not thrown, so the remaining stores still export.
        /// </summary>
        private static void Upload( string priceFilePath ) {
            var fi = new FileInfo( priceFilePath );

            // Enum.Parse throws when FtpProtocol is missing or is not a WinSCP Protocol name.
            var sessionOpts = new SessionOptions {
                HostName = ConfigurationManager.AppSettings[ "FtpHost" ],
                UserName = ConfigurationManager.AppSettings[ "FtpUser" ],
                Password = ConfigurationManager.AppSettings[ "FtpPass" ],
                Protocol = (Protocol)Enum.Parse( typeof( Protocol ), ConfigurationManager.AppSettings[ "FtpProtocol" ] )
            };
            // A host key fingerprint is only needed for SFTP, so it is set just for that protocol.
            if( sessionOpts.Protocol == Protocol.Sftp )
                sessionOpts.SshHostKeyFingerprint = ConfigurationManager.AppSettings[ "FtpHostKeyFingerprint" ];

            using( var session = new Session() ) {
                var uploadPath = ConfigurationManager.AppSettings[ "FtpDir" ];
                // Adds a separating slash when FtpDir lacks one. A blank FtpDir leaves only the
                // file name, so the upload goes to the session's default remote directory.
                if( !string.IsNullOrWhiteSpace( uploadPath ) && uploadPath.Substring( uploadPath.Length - 1, 1 ) != "/" )
                    uploadPath += "/";
                uploadPath += fi.Name;
                _log.Debug( "upload path is {0}", uploadPath );

                _log.Debug( "connecting" );
                session.Open( sessionOpts );

                _log.Debug( "uploading" );
                // The third argument tells WinSCP to delete the local file once it has been
                // transferred.
                var result = session.PutFiles( priceFilePath, uploadPath, true );
                _log.Debug( "results: {0}", result.IsSuccess );
                // On failure, every entry in result.Failures is logged with its message.
                if( result.IsSuccess )
                    _log.Debug( "upload successful" );
                else {
                    _log.Error( "error uploading {0}", priceFilePath );

                    //iterate over all failures:
                    for( var i = 0; i < result.Failures.Count; i++ )
                        _log.Error( "{0}", result.Failures[ i ].Message );
                }
            }
        }

        #region Instacart Low Batch Price
        /// <summary>
        /// Receives rows of the batch price query, with Dapper matching columns to properties by
        /// name. SalePrice has no matching column, so it keeps its default of 0. ExportPrice uses
        /// only Upc, UnitPrice, StartDate and EndDate.
        /// </summary>
        class LowBatchPrice {
            public int BatchId { get; set; }
            public string Description { get; set; }
            public DateTime StartDate { get; set; }
            public DateTime EndDate { get; set; }
            public string Upc { get; set; }
            public string BatchPriceMethod { get; set; }
            public int PriceMult { get; set; }
            public decimal PriceAmt { get; set; }
            public string MixMatchCode { get; set; }
            public string CoupUpc { get; set; }
            public string CoupPm { get; set; }
            public decimal SalePrice { get; set; }
            public decimal UnitPrice { get; set; }
            public int Rank { get; set; }
        }
        #endregion
    }
}
