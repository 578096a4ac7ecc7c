-- Stand-in for the Lantadex server, written for the PellaTia library: the state it starts with.
-- Users and sign-in. The Ai flags are paid services: nothing here turns one on.
CREATE TABLE Users (Username TEXT PRIMARY KEY, Password TEXT NOT NULL, FirstName TEXT, LastName TEXT, Email TEXT, Phone TEXT,
  Active BOOLEAN NOT NULL DEFAULT 0, ActivationCode TEXT, Balance DECIMAL NOT NULL DEFAULT 0,
  AiReports BOOLEAN NOT NULL DEFAULT 0, AiTranscription BOOLEAN NOT NULL DEFAULT 0, AiScanner BOOLEAN NOT NULL DEFAULT 0,
  AiAssistant BOOLEAN NOT NULL DEFAULT 0, AiImages BOOLEAN NOT NULL DEFAULT 0);
CREATE TABLE Tokens (Token TEXT PRIMARY KEY, Username TEXT NOT NULL);
INSERT INTO Users (Username, Password, FirstName, LastName, Email, Phone, Active)
  VALUES ('demo', 'demo123', 'Demo', 'User', 'demo@example.com', '+30 210 0000000', 1);

-- Projects and their objects. A DataEntry object is the table of its name.
-- Flag: "true"/"false" (read-only) for DataEntry, Report and Function; the chart type for a Dashboard.
-- Sql: what a Report, Dashboard or Function runs, its params bound by name (a Function's params are its @names).
-- Kind: what a Function answers: Message (its first cell), Map, Browse, Data (its rows) or Html (its rows as a table).
CREATE TABLE Projects (Name TEXT PRIMARY KEY, Image TEXT NOT NULL);
CREATE TABLE Objects (Project TEXT NOT NULL, Name TEXT NOT NULL, Type TEXT NOT NULL, Category TEXT NOT NULL,
  Image TEXT NOT NULL, Flag TEXT NOT NULL, Sql TEXT, Kind TEXT, PRIMARY KEY (Project, Name));
INSERT INTO Projects VALUES ('Sales', 'sales.png'), ('Inventory', 'inventory.png');
INSERT INTO Objects VALUES
  ('Sales', 'Countries', 'DataEntry', 'Setup', 'countries.png', 'true', NULL, NULL),
  ('Sales', 'Customers', 'DataEntry', 'Customers', 'customers.png', 'false', NULL, NULL),
  ('Sales', 'Orders', 'DataEntry', 'Customers', 'orders.png', 'false', NULL, NULL),
  ('Sales', 'SalesReport', 'Report', 'Reports', 'report.png', 'true',
    'SELECT o.Id, c.Name AS Customer, co.Name AS Country, o.OrderDate, o.Amount FROM Orders o
     JOIN Customers c ON c.Id = o.CustomerId JOIN Countries co ON co.Id = c.Country WHERE c.Country = @Country ORDER BY o.Id', NULL),
  ('Sales', 'SalesByCountry', 'Dashboard', 'Dashboards', 'chart.png', 'Bar',
    'SELECT co.Name AS Country, SUM(o.Amount) AS Amount FROM Orders o JOIN Customers c ON c.Id = o.CustomerId
     JOIN Countries co ON co.Id = c.Country GROUP BY co.Id ORDER BY co.Id', NULL),
  ('Sales', 'OrderTotal', 'Function', 'Functions', 'function.png', 'false',
    'SELECT ''Total: '' || (@Quantity_numeric * @Price_numeric)', 'Message'),
  ('Sales', 'CustomerAddress', 'Function', 'Functions', 'function.png', 'false',
    'SELECT c.Name || '', '' || co.Name FROM Customers c JOIN Countries co ON co.Id = c.Country
     WHERE c.Name LIKE @Customer || ''%''', 'Map'),
  ('Sales', 'OrdersSince', 'Function', 'Functions', 'function.png', 'false',
    'SELECT ''https://example.com/orders?since='' || @Since_datetime || ''&count='' || COUNT(*) FROM Orders
     WHERE OrderDate >= @Since_datetime', 'Browse'),
  ('Sales', 'CountrySales', 'Function', 'Functions', 'function.png', 'true',
    'SELECT c.Name, SUM(o.Amount) AS Amount FROM Orders o JOIN Customers c ON c.Id = o.CustomerId
     JOIN Countries co ON co.Id = c.Country WHERE co.Name = @Country_Greece_Italy_Spain GROUP BY c.Id ORDER BY c.Id', 'Data'),
  ('Sales', 'CustomerList', 'Function', 'Functions', 'function.png', 'true',
    'SELECT Name, Since FROM Customers WHERE Active = (@Active_checkbox = ''true'') ORDER BY Id', 'Html'),
  ('Inventory', 'Products', 'DataEntry', 'Stock', 'products.png', 'false', NULL, NULL);

-- An object's params; Choices lists (Description, Id) from the data, NULL for a free param.
CREATE TABLE Params (Project TEXT NOT NULL, Object TEXT NOT NULL, Name TEXT NOT NULL, Choices TEXT);
INSERT INTO Params VALUES ('Sales', 'Customers', 'Country', 'SELECT Name, Id FROM Countries ORDER BY Id'),
  ('Sales', 'Customers', 'Name', NULL), ('Sales', 'SalesReport', 'Country', 'SELECT Name, Id FROM Countries ORDER BY Id');

-- An object's actions: a child action names the child object and the linked columns ("|" between several);
-- a custom button has "CB" in ForeignTable, ForeignColumns and LocalColumns, and runs its Sql as a Function of its
-- Kind does, with the current object's properties and its params bound by name (its params: its @names that are
-- no column of the object). Image is base64.
CREATE TABLE Actions (Project TEXT NOT NULL, Object TEXT NOT NULL, Caption TEXT NOT NULL, ForeignTable TEXT NOT NULL,
  ForeignColumns TEXT NOT NULL, LocalColumns TEXT NOT NULL, Image TEXT NOT NULL, Sql TEXT, Kind TEXT);
INSERT INTO Actions VALUES ('Sales', 'Customers', 'Orders', 'Orders', 'CustomerId', 'Id', 'iVBORw0KGgo=', NULL, NULL),
  ('Sales', 'Customers', 'Greet', 'CB', 'CB', 'CB', 'iVBORw0KGgo=', 'SELECT ''Dear '' || @Name || '', '' || @Message', 'Message'),
  ('Sales', 'Customers', 'Locate', 'CB', 'CB', 'CB', 'iVBORw0KGgo=',
    'SELECT @Name || '', '' || Name || '' '' || @Zoom FROM Countries WHERE Id = @Country', 'Map');

-- AI prompt templates of a project.
CREATE TABLE PromptTemplates (Project TEXT NOT NULL, Description TEXT NOT NULL, Prompt TEXT NOT NULL, Image TEXT NOT NULL);
INSERT INTO PromptTemplates VALUES ('Sales', 'Orders report', 'List all Orders with their amounts', 'orders.png'),
  ('Sales', 'Customers report', 'Show the Customers and their balance', 'customers.png');

-- AI reports: the prompts and queries asked for, and the reports saved.
CREATE TABLE AiLogs (Project TEXT NOT NULL, Prompt TEXT NOT NULL, Query TEXT NOT NULL);
CREATE TABLE SavedReports (Project TEXT NOT NULL, Prompt TEXT NOT NULL, Category TEXT, Query TEXT NOT NULL);

-- Notifications for every user, and which of them each user has fetched.
CREATE TABLE Notifications (Id INTEGER PRIMARY KEY, Message TEXT NOT NULL, Time TEXT NOT NULL);
CREATE TABLE Fetched (Username TEXT NOT NULL, NotificationId INTEGER NOT NULL);

-- Top-up, a billing stand-in: the top-ups begun, and the payments. Nothing here or in the stand-in marks a payment
-- paid; a paid payment is credited once.
CREATE TABLE TopUps (Username TEXT NOT NULL, Time TEXT NOT NULL);
CREATE TABLE Payments (PayId TEXT PRIMARY KEY, Paid BOOLEAN NOT NULL DEFAULT 0, Credited BOOLEAN NOT NULL DEFAULT 0);

-- The projects' data.
CREATE TABLE Countries (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL);
CREATE TABLE Customers (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, Country INTEGER NOT NULL REFERENCES Countries (Id),
  Active BOOLEAN NOT NULL, Since DATE NOT NULL, Photo BLOB NOT NULL, Balance DECIMAL NOT NULL);
CREATE TABLE Orders (Id INTEGER PRIMARY KEY, CustomerId INTEGER NOT NULL REFERENCES Customers (Id), OrderDate DATE NOT NULL,
  Amount DECIMAL NOT NULL);
CREATE TABLE Products (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, Stock INTEGER NOT NULL, Price DECIMAL NOT NULL);
INSERT INTO Countries VALUES (1, 'Greece'), (2, 'Italy'), (3, 'Spain');
INSERT INTO Customers VALUES
  (1, 'Nikos Papadopoulos', 1, 1, '2021-03-15', X'89504E470D0A1A0A', 150.25),
  (2, 'Giulia Rossi', 2, 1, '2022-07-01', X'89504E470D0A1A0A', 80.00),
  (3, 'Carlos Garcia', 3, 0, '2023-11-20', X'89504E470D0A1A0A', 0.50);
INSERT INTO Orders VALUES (1, 1, '2024-01-10', 100.00), (2, 1, '2024-02-05', 250.50), (3, 2, '2024-02-18', 75.00),
  (4, 2, '2024-03-02', 40.25);
INSERT INTO Products VALUES (1, 'Olive oil', 120, 8.90), (2, 'Feta', 45, 6.40);
