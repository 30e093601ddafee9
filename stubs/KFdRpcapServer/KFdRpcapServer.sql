-- Stand-in data of the application server stand-in (Program.cs), loaded into an in-memory SQLite database at start.
CREATE TABLE usuarios (codigo TEXT PRIMARY KEY, clave TEXT NOT NULL, nombre TEXT NOT NULL);
CREATE TABLE empresas (codigo TEXT PRIMARY KEY, nombre TEXT NOT NULL);
CREATE TABLE programas (codigo TEXT PRIMARY KEY, path TEXT NOT NULL);
CREATE TABLE salidas (usuario TEXT NOT NULL, programa TEXT NOT NULL, fecha TEXT NOT NULL);
CREATE TABLE rmt (id INTEGER PRIMARY KEY AUTOINCREMENT, usuario TEXT NOT NULL, datos TEXT);
CREATE TABLE clientes (id INTEGER PRIMARY KEY, nombre TEXT NOT NULL, ciudad TEXT);
INSERT INTO usuarios VALUES ('ADMIN', 'secreto', 'Administrador'), ('ANA', 'ana123', 'Ana Perez');
INSERT INTO empresas VALUES ('001', 'Empresa Uno'), ('002', 'Empresa Dos');
INSERT INTO programas VALUES ('NOM001', 'C:\Programas\Nomina.exe'), ('CON002', 'C:\Programas\Contabilidad.exe');
INSERT INTO clientes VALUES (1, 'Comercial Andina', 'Bogota'), (2, 'Textiles del Sur', 'Cali'), (3, 'Ferreteria Central', 'Bogota');
