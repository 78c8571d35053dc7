-- SalesDemo: a seed database of the SQL Server stand-in (stubs/SqlServerStandIn), run by SQLite. Each schema
-- (dbo, sales) is its own ATTACHed database, so [sales].[Orders] resolves as written. meta.Facts holds what
-- SQLite can't: the stand-in reads it into the sys catalog views, then drops it.
CREATE TABLE dbo.Customers (CustomerId int PRIMARY KEY, FullName nvarchar(100), Email nvarchar(200),
  Phone nvarchar(30), NationalId varbinary(256));
INSERT INTO dbo.Customers VALUES
  (1, 'Ann Lee', 'ann@example.com', '555-0101', x'01c3a95e0f7b22d4816e9a3b5c0d7f12'),
  (2, 'Bo Chen', 'bo@example.com', '555-0102', x'01f08c4a9d3e61b7250c8e4f1a6b3d90'),
  (3, 'Cara Diaz', 'cara@example.com', '555-0103', x'015b7e20c9a4f3168d0e2b7c64a19f85'),
  (4, 'Dev Patel', 'dev@example.com', '555-0104', x'01a26d9f34c08e5b17f4d0392e6c8a4b'),
  (5, 'Eli Novak', 'eli@example.com', '555-0105', x'019e4b07d2c56a31f8e7b0462d9c5e1f');
CREATE TABLE sales.Orders (OrderId int PRIMARY KEY, CustomerId int REFERENCES Customers (CustomerId),
  OrderDate datetime2, ContactEmail nvarchar(200));
INSERT INTO sales.Orders VALUES
  (101, 1, '2019-02-11 09:30:00', 'ann@example.com'),
  (102, 2, '2019-03-05 14:10:00', 'bo@example.com'),
  (103, 1, '2019-05-20 11:00:00', 'ann.lee@example.com'),
  (104, 3, '2019-07-08 16:45:00', 'cara@example.com'),
  (105, 4, '2019-09-30 10:15:00', 'dev@example.com'),
  (106, 5, '2019-12-02 13:05:00', 'eli@example.com');
CREATE TABLE sales.ImportLog (LoadedAt datetime2, Note nvarchar(200));
INSERT INTO sales.ImportLog VALUES
  ('2019-01-05 02:00:00', 'nightly load'),
  ('2019-01-06 02:00:00', 'nightly load'),
  ('2019-01-06 02:00:00', 'nightly load'),
  ('2019-01-07 02:00:00', 'nightly load, 3 rows rejected');
-- kind: encryption_at_rest (value 0/1), mask (masking function), label, encrypted (Always Encrypted type),
-- unmask (value = grantee; no table = the whole database).
CREATE TABLE meta.Facts (kind, schema_name, table_name, column_name, value);
INSERT INTO meta.Facts VALUES
  ('encryption_at_rest', NULL, NULL, NULL, '0'),
  ('mask', 'dbo', 'Customers', 'Email', 'email()'),
  ('label', 'dbo', 'Customers', 'Phone', 'Confidential - GDPR'),
  ('encrypted', 'dbo', 'Customers', 'NationalId', 'DETERMINISTIC'),
  ('unmask', NULL, NULL, NULL, 'auditor'),
  ('unmask', 'dbo', 'Customers', 'Email', 'support_agent');
