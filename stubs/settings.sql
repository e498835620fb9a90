-- Settings of module FasecoldaScheduler for this machine (stand-ins on 127.0.0.1), loaded into the SQL
-- Server stand-in by stubs/start. Secure values are encrypted as the README shows.
DELETE FROM [AppConfiguration] WHERE [_Module] = N'FasecoldaScheduler' AND [_Name] <> N'LastDataDelete';
INSERT INTO [AppConfiguration]([_Module], [_Name], [_Value]) VALUES
(N'FasecoldaScheduler', N'fasecolda_sched_osiris_host', N'127.0.0.1'),
(N'FasecoldaScheduler', N'fasecolda_sched_osiris_ssid', N'ORCL'),
(N'FasecoldaScheduler', N'fasecolda_sched_osiris_port', N'1521'),
(N'FasecoldaScheduler', N'fasecolda_sched_osiris_user', N'hwH+Vwf5oeei7pJqIHG7vQ=='),
(N'FasecoldaScheduler', N'fasecolda_sched_osiris_pwd', N'xeFPMPuKLt4cottELRYNAw=='),
(N'FasecoldaScheduler', N'fasecolda_sched_osiris_table', N'FASECOLDA_GUIA'),
(N'FasecoldaScheduler', N'fasecolda_sched_clear_with_droptable', N'True'),
(N'FasecoldaScheduler', N'fasecolda_sched_urltoken', N'http://127.0.0.1:18080/token'),
(N'FasecoldaScheduler', N'fasecolda_sched_urldomain', N'http://127.0.0.1:18080'),
(N'FasecoldaScheduler', N'fasecolda_sched_urlconsultas', N'/api/guia/cambios'),
(N'FasecoldaScheduler', N'fasecolda_sched_grantype', N'password'),
(N'FasecoldaScheduler', N'fasecolda_sched_username', N'9KZM9NFmbZn5kRuSCSCy6g=='),
(N'FasecoldaScheduler', N'fasecolda_sched_password', N'AWAU9J8Z7GERRMqalgtW2Q=='),
(N'FasecoldaScheduler', N'fasecolda_sched_pagesize', N'10'),
(N'FasecoldaScheduler', N'fasecolda_sched_dateranges', N'10'),
(N'FasecoldaScheduler', N'fasecolda_sched_dateformat', N'MM/dd/yyyy'),
(N'FasecoldaScheduler', N'fasecolda_sched_token_retries', N'1'),
(N'FasecoldaScheduler', N'fasecolda_sched_token_retries_time', N'2'),
(N'FasecoldaScheduler', N'fasecolda_sched_getdata_retries', N'2'),
(N'FasecoldaScheduler', N'fasecolda_sched_getdata_time_retries', N'2'),
(N'FasecoldaScheduler', N'fasecolda_sched_interval', N'1'),
(N'FasecoldaScheduler', N'fasecolda_sched_maxmonths', N'3');
