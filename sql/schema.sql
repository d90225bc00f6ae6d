-- Schema of the tables, function and procedure that PridaRen's SQL names, in their plainest form.
CREATE TABLE SYS_PARAMETRE (SYS_PARAMETRE NVARCHAR(100) NOT NULL PRIMARY KEY, VALEUR NVARCHAR(MAX))
CREATE TABLE POLYCONFIG3 (UTILISATEUR NVARCHAR(100) NOT NULL DEFAULT USER, PARAMETRE NVARCHAR(100) NOT NULL, VALEUR NVARCHAR(MAX), XML NVARCHAR(MAX), PRIMARY KEY (UTILISATEUR, PARAMETRE))
CREATE TABLE TIERS (ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY, DESIGNATION NVARCHAR(100), UTILISATEUR_SEQUOIA BIT, GROUPE_UTILISATEUR NVARCHAR(200),
    SMTP_NAME NVARCHAR(100), SMTP_SIGNATURE NVARCHAR(MAX), SMTP NVARCHAR(100), SMTP_PORT INT, SMTP_USER NVARCHAR(100), SMTP_PWD NVARCHAR(200),
    IMAP NVARCHAR(100), IMAP_PORT INT, IMAP_USER NVARCHAR(100), IMAP_PWD NVARCHAR(200))
CREATE TABLE FLUX_TYPE (FLUX_TYPE NVARCHAR(50) NOT NULL PRIMARY KEY, STOP_CORBEILLE BIT)
CREATE TABLE ET_GLOBAL (ID UNIQUEIDENTIFIER NOT NULL PRIMARY KEY, TYPE NVARCHAR(50), TYPE_CORBEILLE NVARCHAR(50), REF_INTERNE NVARCHAR(50), REF_DEPART NVARCHAR(50),
    TIERS NVARCHAR(100), DATE_DOCUMENT DATETIME, MONTANT_HT DECIMAL(18,2), MONTANT_TTC DECIMAL(18,2),
    DATE_CREATION DATETIME, CREATEUR NVARCHAR(100), DATE_MODIFICATION DATETIME, CREATEUR_MODIFICATION NVARCHAR(100))
CREATE TABLE LG_GLOBALE (ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY, ID_ET UNIQUEIDENTIFIER, PREDECESSEUR INT, DESIGNATION NVARCHAR(200), QUANTITE DECIMAL(18,2), PRIX DECIMAL(18,2),
    DATE_CREATION DATETIME, CREATEUR NVARCHAR(100), DATE_MODIFICATION DATETIME)
CREATE TABLE SYS_JOURNAL_EVT (ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY, NOM_CHAMP NVARCHAR(100), ANCIENNE_VALEUR NVARCHAR(MAX))
CREATE TABLE IMAGE (ID UNIQUEIDENTIFIER NOT NULL PRIMARY KEY, IMAGE VARBINARY(MAX), NOM_FICHIER NVARCHAR(400), DOCUMENT_LIE NVARCHAR(400))
CREATE TABLE POLYREPORT (ID NVARCHAR(100) NOT NULL PRIMARY KEY, XML NVARCHAR(MAX))
CREATE TABLE POLYMORPHE3 (ID NVARCHAR(100) NOT NULL PRIMARY KEY, XML NVARCHAR(MAX))
CREATE TABLE MESSAGE (ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY, MESSAGE NVARCHAR(MAX), UTILISATEUR NVARCHAR(100))
CREATE TABLE SYS_COULEUR (UTILISATEUR NVARCHAR(100) NOT NULL, ELEMENT NVARCHAR(100) NOT NULL, COULEUR NVARCHAR(50), PRIMARY KEY (UTILISATEUR, ELEMENT))
GO
CREATE VIEW Image_Traitement_Table_Image AS SELECT ID, IMAGE, NOM_FICHIER FROM IMAGE WHERE IMAGE IS NOT NULL
GO
-- Factur-X XML (profile MINIMUM) of a document of ET_GLOBAL.
CREATE FUNCTION dbo.Facture_X (@ID UNIQUEIDENTIFIER) RETURNS NVARCHAR(MAX) AS
BEGIN
    RETURN (SELECT '<rsm:CrossIndustryInvoice xmlns:rsm="urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100"'
        + ' xmlns:ram="urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100"'
        + ' xmlns:udt="urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100">'
        + '<rsm:ExchangedDocumentContext><ram:GuidelineSpecifiedDocumentContextParameter><ram:ID>urn:factur-x.eu:1p0:minimum</ram:ID></ram:GuidelineSpecifiedDocumentContextParameter></rsm:ExchangedDocumentContext>'
        + '<rsm:ExchangedDocument><ram:ID>' + REF_INTERNE + '</ram:ID><ram:TypeCode>380</ram:TypeCode>'
        + '<ram:IssueDateTime><udt:DateTimeString format="102">' + LEFT(REPLACE(CONVERT(NVARCHAR(30), DATE_DOCUMENT, 120), '-', ''), 8) + '</udt:DateTimeString></ram:IssueDateTime></rsm:ExchangedDocument>'
        + '<rsm:SupplyChainTradeTransaction><ram:ApplicableHeaderTradeAgreement>'
        + '<ram:SellerTradeParty><ram:Name>' + ISNULL((SELECT VALEUR FROM SYS_PARAMETRE WHERE SYS_PARAMETRE = 'Raison sociale'), '') + '</ram:Name></ram:SellerTradeParty>'
        + '<ram:BuyerTradeParty><ram:Name>' + TIERS + '</ram:Name></ram:BuyerTradeParty></ram:ApplicableHeaderTradeAgreement>'
        + '<ram:ApplicableHeaderTradeDelivery/><ram:ApplicableHeaderTradeSettlement><ram:InvoiceCurrencyCode>EUR</ram:InvoiceCurrencyCode>'
        + '<ram:SpecifiedTradeSettlementHeaderMonetarySummation><ram:TaxBasisTotalAmount>' + CONVERT(NVARCHAR(30), MONTANT_HT) + '</ram:TaxBasisTotalAmount>'
        + '<ram:TaxTotalAmount currencyID="EUR">' + CONVERT(NVARCHAR(30), MONTANT_TTC - MONTANT_HT) + '</ram:TaxTotalAmount>'
        + '<ram:GrandTotalAmount>' + CONVERT(NVARCHAR(30), MONTANT_TTC) + '</ram:GrandTotalAmount>'
        + '<ram:DuePayableAmount>' + CONVERT(NVARCHAR(30), MONTANT_TTC) + '</ram:DuePayableAmount>'
        + '</ram:SpecifiedTradeSettlementHeaderMonetarySummation></ram:ApplicableHeaderTradeSettlement></rsm:SupplyChainTradeTransaction></rsm:CrossIndustryInvoice>'
        FROM ET_GLOBAL WHERE ID = @ID)
END
GO
-- Droits de la base, relancés après chaque mise à jour (UpdateDataBase) : la date du dernier passage est gardée.
CREATE PROCEDURE Sys_Security AS
BEGIN
    DELETE SYS_PARAMETRE WHERE SYS_PARAMETRE = 'Sys_Security'
    INSERT SYS_PARAMETRE(SYS_PARAMETRE, VALEUR) SELECT 'Sys_Security', CONVERT(NVARCHAR(30), GETDATE(), 120)
END
GO
