-- Two stores and the HQ office, with an item for each rule of the export; dates are relative to today.
set search_path = store, public;
insert into StoreConfig values (1, 'North', '7.0'), (2, 'South', '7.0'), (99, 'Office', 'HQ');
insert into Brand values (1, 'Acme/Acme Foods'), (2, 'Farm');
insert into MajorDepartment values (1, 'Grocery'), (2, 'Fresh');
insert into Department values (10, 'Canned', 1), (20, 'Produce', 2), (30, 'Tobacco', 1);
insert into Tag values (1, 'SEASON', 1);

create temp table item (Upc, BrandId, Descr, Uom, Dept, Status, Price, DealQty, Weighed, UserData2) as values
  ('0001111111111', 1, 'Plain Beans', 'OZ', 10, '1', 2.00, 1, 0, 0),
  ('0002222222222', 1, 'Deal Soup', 'OZ', 10, '1', 3.00, 2, 0, 0),
  ('0003333333333', 2, 'Weighed Apples', 'LB', 20, '1', 4.99, 1, 1, 0),
  ('0004444444444', 1, 'Sale Corn', 'OZ', 10, '1', 5.00, 1, 0, 0),
  ('0005555555555', 1, 'Excluded Cigars', 'EA', 30, '1', 9.00, 1, 0, 0),
  ('0006666666666', 1, 'Discontinued Peas', 'OZ', 10, '3', 1.00, 1, 0, 0),
  ('0007777777777', 2, 'Seasonal Pumpkin', 'EA', 20, '2', 6.00, 1, 0, 0),
  ('0008888888888', 1, 'Deposit Cola', 'OZ', 10, '1', 1.00, 1, 0, 5);
insert into Product select Upc, BrandId, Descr, 16, Uom, Dept, Status, '0' from item;
insert into ProductPrice select StoreId, Upc, 'N', 'A', Price, DealQty from item, StoreConfig;
insert into ProductStore select StoreId, Upc, 1, 1, 1, 1 from item, StoreConfig;
insert into Register4680 select StoreId, Upc, Weighed, UserData2 from item, StoreConfig;
insert into ProductTag values ('0007777777777', 1);

-- the deposit product: a ProductType 1 product whose UPC ends in the item's UserData2
insert into Product values ('0000000000005', 1, 'Deposit', 0, 'EA', 10, '1', '1');
insert into ProductPrice select StoreId, '0000000000005', 'N', 'A', 0.05, 1 from StoreConfig;

insert into ProductBatchHeader values (1, 'Weekly|Ad', current_date - 1, current_date + 6);
insert into ProductBatchDetail values (1, '0004444444444', 'A', 1, 3.00, 0, null);

insert into storedw.product_dim select row_number() over (), Upc from item;
insert into storedw.daily_sales_fact select StoreId, product_key, storedw.fn_DateToDateKey(current_date - 10), 3 from storedw.product_dim, StoreConfig;
