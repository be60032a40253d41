-- Stand-in schema (PostgreSQL) of the ERP tables and procedures that ResetIntegral.cs uses.
-- Names are unquoted so that the service's unquoted SQL finds them.

CREATE TABLE Options
(
    Name varchar(50) PRIMARY KEY,
    Data varchar(200)
);

CREATE TABLE IntegralAdjustPolicy
(
    VipGrade varchar(20) NOT NULL,
    ConsumedCycle int NOT NULL DEFAULT 365,
    Mode int NOT NULL DEFAULT 0,
    ConsumedAmount numeric(18, 2) NOT NULL DEFAULT 0,
    DownPolicy varchar(50),
    IntegralPolicy int NOT NULL DEFAULT 0,
    Lapse int NOT NULL DEFAULT 0
);

CREATE TABLE CustomerVip
(
    Vip varchar(20) PRIMARY KEY,
    VipGrade varchar(20),
    Status varchar(10),
    Flag int,
    Input_Date timestamp,
    ExpireDate timestamp
);

CREATE TABLE VipGradeChangeList
(
    Vip varchar(20) NOT NULL,
    OldVipGrade varchar(50),
    NewVipGrade varchar(50),
    ChangeDate timestamp,
    Remark varchar(50)
);

CREATE TABLE vn_Check
(
    CheckID varchar(30) PRIMARY KEY,
    CheckDate timestamp,
    Posted int,
    Vip_Card varchar(20)
);

CREATE TABLE vn_CheckGoods
(
    CheckID varchar(30) NOT NULL,
    Quantity numeric(18, 3),
    DiscountPrice numeric(18, 2)
);

CREATE TABLE VipAddValue
(
    Vip varchar(20) NOT NULL,
    PayAmount numeric(18, 2),
    VipAddValue_Date timestamp,
    Posted int
);

CREATE TABLE VIPAddIntegral
(
    VipAddIntegralID varchar(20) PRIMARY KEY,
    VipAddIntegral_Date timestamp,
    Manual_ID varchar(30),
    VIP varchar(20),
    Payment varchar(20),
    Integral numeric(18, 2),
    Operator varchar(20),
    Input_Date timestamp,
    Posted int,
    PostedDate timestamp,
    PostUser varchar(20),
    Remark varchar(100)
);

-- T-SQL's ISNULL(value, replacement).
CREATE FUNCTION ISNULL(anyelement, anyelement) RETURNS anyelement
    AS 'SELECT COALESCE($1, $2)' LANGUAGE sql IMMUTABLE;

-- The member's points balance: posted vouchers dated up to EndDate.
CREATE FUNCTION p_VipGetIntegral(varchar, timestamp) RETURNS TABLE (Integral numeric)
    AS 'SELECT COALESCE(SUM(Integral), 0) FROM VIPAddIntegral WHERE VIP = $1 AND Posted = 1 AND VipAddIntegral_Date <= $2'
    LANGUAGE sql STABLE;

-- Fills the temporary table named DataTable with the member's cumulative posted top-ups.
CREATE FUNCTION p_GetVipAmount(Vip varchar, DataTable varchar) RETURNS void AS $$
BEGIN
    EXECUTE format('CREATE TEMPORARY TABLE %I (Amount numeric)', DataTable);
    EXECUTE format('INSERT INTO %I SELECT SUM(PayAmount) FROM VipAddValue WHERE Vip = $1 AND Posted = 1', DataTable)
        USING Vip;
END
$$ LANGUAGE plpgsql;
