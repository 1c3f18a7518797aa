-- Correção de base CYRODOR 1 (ASTORBASE). O launcher e o plugin rodam este script numa
-- transação (lotes separados por GO) e registram a versão aplicada em CYRODOR_Base.
IF OBJECT_ID(N'dbo.CYRODOR_Base', N'U') IS NULL
    CREATE TABLE dbo.CYRODOR_Base (
        Versao int NOT NULL,
        Quando datetime NOT NULL,
        Origem nvarchar(200) NULL
    );
GO
