-- Esquema de la base de datos DigitalSilo (SQL Server) y datos iniciales para el primer ingreso.

CREATE TABLE [dbo].[Departamento] (
    IdDepartamento tinyint IDENTITY(1,1) PRIMARY KEY,
    DepartamentoNombre nvarchar(50) NULL,
    Descripcion nvarchar(100) NULL
);

CREATE TABLE [dbo].[Permiso] (
    IdPermiso tinyint PRIMARY KEY,
    PermisoNombre nvarchar(50) NULL
);

CREATE TABLE [dbo].[Rol] (
    IdRol tinyint PRIMARY KEY,
    RolNombre nvarchar(50) NULL,
    FkIdPermiso tinyint NULL REFERENCES [dbo].[Permiso] (IdPermiso)
);

CREATE TABLE [dbo].[RolPermiso] (
    IdRolPermiso tinyint PRIMARY KEY,
    FkIdRol tinyint NOT NULL REFERENCES [dbo].[Rol] (IdRol),
    FkIdPermiso tinyint NOT NULL REFERENCES [dbo].[Permiso] (IdPermiso),
    Estado nvarchar(20) NULL
);

CREATE TABLE [dbo].[Usuario] (
    IdUsuario tinyint IDENTITY(1,1) PRIMARY KEY,
    FkIdDepartamento tinyint NOT NULL REFERENCES [dbo].[Departamento] (IdDepartamento),
    FkIdRol tinyint NOT NULL REFERENCES [dbo].[Rol] (IdRol),
    Cedula nvarchar(20) NULL,
    UserName nvarchar(50) NOT NULL,
    Contrasena nvarchar(100) NOT NULL,
    Nombre nvarchar(100) NULL,
    Estado nvarchar(20) NOT NULL
);

CREATE TABLE [dbo].[Bitacora] (
    IdBitacora tinyint IDENTITY(1,1) PRIMARY KEY,
    FkIdUsuario tinyint NOT NULL REFERENCES [dbo].[Usuario] (IdUsuario),
    Accion nvarchar(20) NULL,
    Tabla nvarchar(50) NULL,
    Detalle nvarchar(500) NULL,
    Fecha datetime2 NOT NULL
);

CREATE TABLE [dbo].[Receta] (
    IdReceta tinyint PRIMARY KEY,
    Abreviatura nvarchar(20) NULL,
    Detalle nvarchar(200) NULL,
    Ciclo nvarchar(50) NULL
);

CREATE TABLE [dbo].[Grupo] (
    IdGrupo tinyint PRIMARY KEY,
    Grupo nvarchar(50) NULL,
    FechaCierre date NOT NULL,
    EsVecinal bit NOT NULL
);

CREATE TABLE [dbo].[CicloAplicacion] (
    FkIdGrupo tinyint NOT NULL REFERENCES [dbo].[Grupo] (IdGrupo),
    FkIdReceta tinyint NOT NULL REFERENCES [dbo].[Receta] (IdReceta),
    PRIMARY KEY (FkIdGrupo, FkIdReceta)
);

CREATE TABLE [dbo].[CriterioTecnico] (
    IdCriterio tinyint IDENTITY(1,1) PRIMARY KEY,
    CriterioDetalle nvarchar(200) NULL,
    Peso decimal(5, 2) NOT NULL
);

INSERT INTO [dbo].[Permiso] (IdPermiso, PermisoNombre) VALUES (1, N'Administrar');
INSERT INTO [dbo].[Rol] (IdRol, RolNombre, FkIdPermiso) VALUES (1, N'Administrador', 1);
INSERT INTO [dbo].[RolPermiso] (IdRolPermiso, FkIdRol, FkIdPermiso, Estado) VALUES (1, 1, 1, N'Activo');
INSERT INTO [dbo].[Departamento] (DepartamentoNombre, Descripcion) VALUES (N'Sistemas', N'Administracion del sistema');
INSERT INTO [dbo].[Usuario] (FkIdDepartamento, FkIdRol, Cedula, UserName, Contrasena, Nombre, Estado)
    VALUES (1, 1, N'000000000', N'admin', N'admin123', N'Administrador', N'Activo');
