-- The store database (Initial Catalog "Store") and the data warehouse ("StoreDw"), a schema each,
-- with the tables and columns that the program's queries name, and the functions PostgreSQL lacks.
create schema store;
create table store.StoreConfig (StoreId smallint primary key, StoreName varchar(40), SoftwareVersion varchar(10));
create table store.Brand (BrandId int primary key, BrandName varchar(60));
create table store.MajorDepartment (MajorDepartmentId int primary key, MajorDepartmentName varchar(40));
create table store.Department (DepartmentId int primary key, DepartmentName varchar(40), MajorDepartmentId int);
create table store.Product (Upc varchar(13) primary key, BrandId int, BrandItemDescription varchar(60), ProductSize numeric(9,3),
  ProductUom varchar(4), DepartmentId int, ProductStatus char(1), ProductType char(1));
create table store.ProductPrice (StoreId smallint, Upc varchar(13), PriceType char(1), PriceMethod char(1), Price numeric(9,2), DealQty int);
create table store.ProductStore (StoreId smallint, Upc varchar(13), POSValid int, TaxA int, TaxF int, FoodStamp int);
create table store.Register4680 (StoreID smallint, UPC varchar(13), WeightPriceRequired int, UserData2 smallint);
create table store.Tag (TagId int primary key, TagGroup varchar(20), IsActive int);
create table store.ProductTag (Upc varchar(13), TagId int);
create table store.ProductBatchHeader (BatchId int primary key, Description varchar(60), StartDate timestamp, EndDate timestamp);
create table store.ProductBatchDetail (BatchId int, UPC varchar(13), BatchPriceMethod char(1), BatchDealQty int,
  BatchSpecialPrice numeric(9,2), BatchMultiPriceGroup int, CouponUPC varchar(13));

create schema storedw;
create table storedw.product_dim (product_key int primary key, upc varchar(13));
create table storedw.daily_sales_fact (store_key int, product_key int, trans_date_key int, sales_quantity numeric(9,2));
create function storedw.fn_DateToDateKey(date) returns int language sql as $$ select to_char($1, 'YYYYMMDD')::int $$;

create function getdate() returns timestamp language sql as 'select localtimestamp';
create function charindex(text, text) returns int language sql as 'select strpos($2, $1)';
