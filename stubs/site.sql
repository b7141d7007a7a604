-- The site's own database for the BELNERIX API stand-in's seed: a few customers, products and
-- transactions on several dates. belnerix_api.py builds a SQLite file from it; QuaveRex reads it over ODBC.
CREATE TABLE Customers (CustomerCode TEXT, Name TEXT, City TEXT);
INSERT INTO Customers VALUES ('C001', 'Aster Foods', 'Leeds'), ('C002', 'Birch & Co', 'York'),
  ('C003', 'Cobalt Retail', 'Hull'), ('C004', 'Dunmore, Ltd', 'Bath');

CREATE TABLE Products (ProductCode TEXT, Description TEXT, Price NUMERIC);
INSERT INTO Products VALUES ('P10', 'Oat flour 1kg', 2.40), ('P11', 'Rye flour 1kg', 2.95),
  ('P12', 'Spelt "wholegrain" 1kg', 3.10);

CREATE TABLE Transactions (TranNo TEXT, CustomerCode TEXT, ProductCode TEXT, Quantity INTEGER, Amount NUMERIC, dtrandate DATE);
INSERT INTO Transactions VALUES
  ('T1001', 'C001', 'P10', 10, 24.00, '2026-10-05'),
  ('T1002', 'C002', 'P11', 4, 11.80, '2026-10-05'),
  ('T1003', 'C003', 'P12', 6, 18.60, '2026-10-20'),
  ('T1004', 'C001', 'P11', 2, 5.90, '2026-11-02'),
  ('T1005', 'C004', 'P10', 12, 28.80, '2026-11-18'),
  ('T1006', 'C002', 'P12', 3, 9.30, '2026-11-18'),
  ('T1007', 'C003', 'P10', 8, 19.20, '2026-12-01'),
  ('T1008', 'C004', 'P11', 5, 14.75, '2026-12-10');
