-- Repository database SQLPlanner_Compact_DB: the first rows a new install needs.

-- Mail goes by plain SMTP to 127.0.0.1:2525 (mode 'PUBLIC' is the SMTP path in SettingsService.SendEmailAsync and 001 EmailSender).
-- PASS is empty: CryptoEngine.Decrypt('') returns ''.
INSERT INTO dbo.ApplicationConfiguration (Keys, val, ParameterDetails) VALUES (N'DEFAULT_OR_PUBLIC', N'PUBLIC', N'EMAILSETTING');
INSERT INTO dbo.ApplicationConfiguration (Keys, val, ParameterDetails) VALUES (N'SMTP', N'127.0.0.1', N'EMAILSETTING');
INSERT INTO dbo.ApplicationConfiguration (Keys, val, ParameterDetails) VALUES (N'PORT', N'2525', N'EMAILSETTING');
INSERT INTO dbo.ApplicationConfiguration (Keys, val, ParameterDetails) VALUES (N'USER', N'sqlplanner@localhost', N'EMAILSETTING');
INSERT INTO dbo.ApplicationConfiguration (Keys, val, ParameterDetails) VALUES (N'PASS', N'', N'EMAILSETTING');
INSERT INTO dbo.ApplicationConfiguration (Keys, val, ParameterDetails) VALUES (N'SSL_REQUIRED', N'0', N'EMAILSETTING');

-- Licence placeholder: TrialLicenseService writes a 30-day trial into this row when ParameterDetails is 'NA'.
INSERT INTO dbo.ApplicationConfiguration (Keys, val, ParameterDetails) VALUES (N'LIC_Config', NULL, N'NA');

-- Install-date marker that TrialLicenseService.UpdateInstallDateAsync fills on first login (it only updates, never inserts).
INSERT INTO dbo.ApplicationConfiguration (Keys, val, ParameterDetails) VALUES (NULL, NULL, N'OvTDuPMUsUGwfxBadPVZXjndTi1aDNYe');

-- Administrator. Pwd must hold CryptoEngine.Encrypt(<initial password>, CryptoEngine:EncryptionKey); the README's setup step replaces SET_BY_README.
INSERT INTO dbo.Application_User (UserName, Pwd, FavouriteServer, Email, Is_AdminGroup) VALUES (N'admin', N'SET_BY_README', N'', N'admin@localhost', 1);
