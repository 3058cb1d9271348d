-- C_DDS_STATUS: one heartbeat row per DDS instance, written by the status manager (DDSStatusManager).
-- Oracle DDL; MariaDB runs it in sql_mode=ORACLE (.ci/run: mariadb --init-command="SET sql_mode=ORACLE" dds < C_DDS_STATUS.sql).
CREATE TABLE C_DDS_STATUS (
    AP_FACTORY      VARCHAR2(20)  NOT NULL,
    AP_NAME         VARCHAR2(64)  NOT NULL,
    AP_EQTYPE       VARCHAR2(20)  NOT NULL,
    AP_RANK         NUMBER(5)     NOT NULL,
    AP_LAST_UPDATE  DATE,
    AP_TIME_SPAN    NUMBER(5),
    AP_IP_ADDRESS   VARCHAR2(64),
    AP_PID          NUMBER(10),
    AP_HOSTNAME     VARCHAR2(64),
    AP_DESC         VARCHAR2(200),
    EDIT_EMP        VARCHAR2(20),
    EDIT_TIME       DATE,
    CONSTRAINT PK_C_DDS_STATUS PRIMARY KEY (AP_FACTORY, AP_NAME, AP_EQTYPE, AP_RANK)
);
