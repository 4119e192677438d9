-- The rows the tests read; loaded by ./run.sh test in place of what the tables held.
TRUNCATE T_TPM_PLAT_SETTING, T_TPM_NETTYPE, T_TPM_SERVICE_STORE, T_TPM_SERVICE_COMPUTER,
    T_TPM_REL_COMPUTER_SERVICE, T_TPM_RELSERVICE_NETTYPE;

INSERT INTO T_TPM_PLAT_SETTING VALUES (7, 'PLAT7', 'Test platform', 'localhost', '5.2.0');

INSERT INTO T_TPM_NETTYPE VALUES (0, 'LAN', 'gate.lan'), (1, 'Internet', NULL), (2, 'Loopback', 'localhost');

INSERT INTO T_TPM_SERVICE_STORE VALUES (1, 'VALRELIO.Portal'), (2, 'valrelio.services.fileservice'), (3, 'VALRELIO.Report');

INSERT INTO T_TPM_SERVICE_COMPUTER VALUES ('PC-01', 'server1', 'first', 0), ('pc-02', 'server2', 'second', 1);

-- F_REL_ID, F_COMPUTER_ID, F_SERVICE_ID, F_IS_OPEN, F_RUNSTATUS
INSERT INTO T_TPM_REL_COMPUTER_SERVICE VALUES
    (1, 'PC-01', 1, 1, 2),
    (2, 'pc-02', 1, 2, 3),
    (3, 'PC-01', 2, 1, 1),
    (4, 'pc-02', 3, 1, 2);

INSERT INTO T_TPM_RELSERVICE_NETTYPE VALUES
    (1, 0, 'portal.lan', 80),
    (1, 1, 'http://portal.example.com:8080/app', NULL),
    (2, 0, 'portal2.lan', NULL),
    (2, 2, '127.0.0.1', 8000),
    (3, 0, 'files.lan', 81),
    (3, 1, 'files.example.com', 443),
    (4, 0, 'report.lan', 82);
