-- Schema of the data exchange service (PostgreSQL, behind the SQL Server stand-in).
-- Functions are named as the service calls its procedures, their parameters as its SqlParameters.

CREATE OR REPLACE FUNCTION sp_DEInstallPosConfiguration() RETURNS void AS $$
BEGIN
    CREATE TABLE IF NOT EXISTS DESitesConfig (ID serial PRIMARY KEY, SiteIdentifier uuid NOT NULL UNIQUE,
        SiteCode varchar(50), SiteType int);
    CREATE TABLE IF NOT EXISTS DESite (id serial PRIMARY KEY, SiteCode varchar(50), HostCode int, Blocked int NOT NULL DEFAULT 0,
        ConfigurationList varchar(255), Protocol varchar(20), Port int);
    CREATE TABLE IF NOT EXISTS DETask (TaskCode varchar(50) PRIMARY KEY);
    CREATE TABLE IF NOT EXISTS DETaskCustomData (TaskCode varchar(50) PRIMARY KEY REFERENCES DETask, DataType smallint, Data text);
    CREATE TABLE IF NOT EXISTS DEDataProvider (ID serial PRIMARY KEY, Name varchar(255));
    CREATE TABLE IF NOT EXISTS DELog (ID serial PRIMARY KEY, LogDate timestamp NOT NULL DEFAULT now(), LogType int,
        Sender varchar(255), Message text, Code varchar(50));
END $$ LANGUAGE plpgsql;

CREATE OR REPLACE FUNCTION sp_DEInstallHosConfiguration() RETURNS void AS $$
BEGIN
    PERFORM sp_DEInstallPosConfiguration();
END $$ LANGUAGE plpgsql;

CREATE OR REPLACE FUNCTION sp_DEInstallBosClientOnHos() RETURNS void AS $$
BEGIN
    PERFORM sp_DEInstallPosConfiguration();
END $$ LANGUAGE plpgsql;

-- the local site: one row SiteType 0
CREATE OR REPLACE FUNCTION sp_DEInitConfiguration(SiteCode varchar) RETURNS void AS $$
BEGIN
    UPDATE DESitesConfig SET SiteCode = sp_DEInitConfiguration.SiteCode WHERE SiteType = 0;
    IF NOT FOUND THEN
        INSERT INTO DESitesConfig (SiteIdentifier, SiteCode, SiteType) VALUES (gen_random_uuid(), sp_DEInitConfiguration.SiteCode, 0);
    END IF;
END $$ LANGUAGE plpgsql;

-- Register 1 adds or updates the remote site, 0 removes it
CREATE OR REPLACE FUNCTION sp_DEUpdateConfiguration(Register int, Identifier uuid, SiteCode varchar) RETURNS void AS $$
BEGIN
    IF Register = 1 THEN
        INSERT INTO DESitesConfig AS c (SiteIdentifier, SiteCode, SiteType) VALUES (Identifier, sp_DEUpdateConfiguration.SiteCode, 1)
            ON CONFLICT (SiteIdentifier) DO UPDATE SET SiteCode = EXCLUDED.SiteCode WHERE c.SiteType <> 0;
    ELSE
        DELETE FROM DESitesConfig WHERE SiteIdentifier = Identifier AND SiteType <> 0;
    END IF;
END $$ LANGUAGE plpgsql;

-- stores the data of a known task: 1, else 0
CREATE OR REPLACE FUNCTION sp_DESaveCustomDataForTask(taskCode varchar, dataType smallint, dataObj text) RETURNS int AS $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM DETask t WHERE t.TaskCode = sp_DESaveCustomDataForTask.taskCode) THEN
        RETURN 0;
    END IF;
    INSERT INTO DETaskCustomData AS d (TaskCode, DataType, Data) VALUES (taskCode, dataType, dataObj)
        ON CONFLICT ON CONSTRAINT detaskcustomdata_pkey DO UPDATE SET DataType = EXCLUDED.DataType, Data = EXCLUDED.Data;
    RETURN 1;
END $$ LANGUAGE plpgsql;

CREATE OR REPLACE FUNCTION sp_DEWriteLog(LogType int, Sender varchar, Message text, Code varchar) RETURNS void AS $$
BEGIN
    INSERT INTO DELog (LogType, Sender, Message, Code) VALUES (LogType, Sender, Message, Code);
END $$ LANGUAGE plpgsql;
