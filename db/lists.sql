-- The "lists" database in PostgreSQL's dialect, as served behind the SQL Server stand-in
-- (stubs/SqlServer): the tables that the library reads and writes and the procedures it calls.
-- stubs/start.sh creates the database afresh from this file.

CREATE TABLE Phrases (
    ID serial PRIMARY KEY,
    Text text NOT NULL,
    OwnerID integer NOT NULL DEFAULT 0,
    ScoreFactor integer NOT NULL DEFAULT 1,
    RegEx text NOT NULL DEFAULT '',
    RegExReplace text NOT NULL DEFAULT ''
);

-- The dictionaries; Name is "flag|name".
CREATE TABLE PhraseTypes (
    ID serial PRIMARY KEY,
    Name text NOT NULL
);

-- A phrase in a dictionary, and how Indexes indexes it: wildcard, any, phrase, or whole text.
CREATE TABLE PhrasesPhrasesTypes (
    PhraseID integer NOT NULL REFERENCES Phrases(ID) ON DELETE CASCADE,
    PhraseTypeID integer NOT NULL REFERENCES PhraseTypes(ID) ON DELETE CASCADE,
    MetchType text NOT NULL DEFAULT 'phrase'
);

CREATE TABLE LinkTypes (
    ID integer PRIMARY KEY,
    Name text NOT NULL
);

CREATE TABLE PhraseLinks (
    PhraseID integer NOT NULL REFERENCES Phrases(ID) ON DELETE CASCADE,
    LinkedPhraseID integer NOT NULL REFERENCES Phrases(ID) ON DELETE CASCADE,
    LinkTypeID integer NOT NULL REFERENCES LinkTypes(ID),
    LinkStrength integer NOT NULL DEFAULT 0
);

CREATE TABLE PhraseAttributes (
    PhraseID integer NOT NULL REFERENCES Phrases(ID) ON DELETE CASCADE,
    Name text NOT NULL,
    Value text NOT NULL
);

-- A session's validations on one page, in the order of sp_Logs_Insert's values.
CREATE TABLE Logs (
    ID serial PRIMARY KEY,
    OwnerID integer,
    DomainID integer,
    Page text,
    MachineURI text,
    Path text,
    SessionID text,
    RulesSetID integer,
    BestState text,
    WorstState text,
    SubmitionResult text,
    PassedCount integer,
    FailedCount integer,
    FirstTime timestamp,
    LastTime timestamp,
    Text text,
    BestQuality integer,
    FailedRulesDescription text,
    IP text,
    WorstQuality integer,
    BestTrust integer,
    WorstTrust integer,
    BestLinkTrust integer,
    WorstLinkTrust integer,
    HighestCommercialIntent integer,
    LowestCommentSpamProb integer,
    HighestCommentSpamProb integer
);

-- A phrase's rows: one per link and one per attribute, as Phrase reads them from a reader ordered
-- by ID and Indexes.LoadPhrase reads them into tables.
CREATE VIEW PhraseRows AS
SELECT p.ID, p.Text, p.OwnerID, p.ScoreFactor, p.RegEx, p.RegExReplace,
       NULL::text AS AttributeName, NULL::text AS AttributeValue,
       l.LinkedPhraseID, l.LinkTypeID, l.LinkStrength, t.Name AS LinkTypeName
FROM Phrases p
LEFT JOIN PhraseLinks l ON l.PhraseID = p.ID
LEFT JOIN LinkTypes t ON t.ID = l.LinkTypeID
UNION ALL
SELECT p.ID, p.Text, p.OwnerID, p.ScoreFactor, p.RegEx, p.RegExReplace,
       a.Name, a.Value, NULL, NULL, NULL, NULL
FROM Phrases p
JOIN PhraseAttributes a ON a.PhraseID = p.ID;

-- A row per phrase in a dictionary, for Indexes.LoadDictionaries.
CREATE FUNCTION PhrasesPhrasesTypes_select()
RETURNS TABLE (ID integer, Text text, DictionaryName text, MetchType text, ScoreFactor integer, RegEx text, RegExReplace text) AS $$
    SELECT p.ID, p.Text, t.Name, pt.MetchType, p.ScoreFactor, p.RegEx, p.RegExReplace
    FROM PhrasesPhrasesTypes pt
    JOIN Phrases p ON p.ID = pt.PhraseID
    JOIN PhraseTypes t ON t.ID = pt.PhraseTypeID
    ORDER BY p.ID
$$ LANGUAGE sql;

-- Logger's 26 values, in its order ($3 is the page, $5 the log file's path, $6 the session).
-- A session and page not seen yet get a new row, whose ID is returned; for one already stored, the
-- stored path is returned, and Logger appends the lines to that file.
CREATE FUNCTION sp_Logs_Insert(integer, integer, text, text, text, text, integer, text, text, text, integer, integer,
    timestamp, timestamp, text, integer, text, text, integer, integer, integer, integer, integer, integer, integer, integer)
RETURNS text AS $$
DECLARE
    result text;
BEGIN
    SELECT Path INTO result FROM Logs WHERE SessionID = $6 AND Page = $3;
    IF FOUND THEN
        RETURN result;
    END IF;
    INSERT INTO Logs VALUES (DEFAULT, $1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $12, $13,
        $14, $15, $16, $17, $18, $19, $20, $21, $22, $23, $24, $25, $26)
    RETURNING ID::text INTO result;
    RETURN result;
END
$$ LANGUAGE plpgsql;
