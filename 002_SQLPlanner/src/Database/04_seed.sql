-- Repository database SQLPlanner_Compact_DB: the first rows a new install needs.

-- Mail goes by Database Mail (mode 'DBMAIL'): msdb.dbo.sp_send_dbmail on the SQL Server named in SMTP,
-- logged in as USER with PASS (CryptoEngine.Encrypt of the password under CryptoEngine:EncryptionKey
-- "planner-local-key-2026", the key of the shipped appsettings.json files); PORT is the mail profile.
INSERT INTO dbo.ApplicationConfiguration (Keys, val, ParameterDetails) VALUES (N'DEFAULT_OR_PUBLIC', N'DBMAIL', N'EMAILSETTING');
INSERT INTO dbo.ApplicationConfiguration (Keys, val, ParameterDetails) VALUES (N'SMTP', N'127.0.0.1', N'EMAILSETTING');
INSERT INTO dbo.ApplicationConfiguration (Keys, val, ParameterDetails) VALUES (N'PORT', N'SQLPlanner', N'EMAILSETTING');
INSERT INTO dbo.ApplicationConfiguration (Keys, val, ParameterDetails) VALUES (N'USER', N'sa', N'EMAILSETTING');
INSERT INTO dbo.ApplicationConfiguration (Keys, val, ParameterDetails) VALUES (N'PASS', N'tfiXy80PCAbcnQDkZAc+Y2sSgBclOwm6YzcFLVbWcdTCu2r9iGywDmk2WP8HeEy7M9XoiA/Lr9wTRAXB2763Dw==', N'EMAILSETTING');
INSERT INTO dbo.ApplicationConfiguration (Keys, val, ParameterDetails) VALUES (N'SSL_REQUIRED', N'0', N'EMAILSETTING');

-- Licence placeholder: TrialLicenseService writes a 30-day trial into this row when ParameterDetails is 'NA'.
INSERT INTO dbo.ApplicationConfiguration (Keys, val, ParameterDetails) VALUES (N'LIC_Config', NULL, N'NA');

-- Install-date marker that TrialLicenseService.UpdateInstallDateAsync fills on first login (it only updates, never inserts).
INSERT INTO dbo.ApplicationConfiguration (Keys, val, ParameterDetails) VALUES (NULL, NULL, N'OvTDuPMUsUGwfxBadPVZXjndTi1aDNYe');

-- Administrator: user admin, initial password Admin#2026 (encrypted as above).
INSERT INTO dbo.Application_User (UserName, Pwd, FavouriteServer, Email, Is_AdminGroup) VALUES (N'admin', N'PZ49qT3pj1aiEVRjkBcajJg4yidgY9oNiNauQ5fOfPW1hAbyBd22o+03MZvEdwsXQq2A69hKTE6DI/m2tE8JZg==', N'', N'admin@localhost', 1);
