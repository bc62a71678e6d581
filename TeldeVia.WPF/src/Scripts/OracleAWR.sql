-- TeldeVia: Oracle AWR reports for the Oracle AWR import.
--
-- Writes one AWR text report (awr_<dbid>_<instance>_<begin snap>_<end snap>.txt) into the
-- current folder for each instance and each instance start in the last days set below (7): a report
-- can't span an instance restart. Import the folder, or the .txt files, on TeldeVia's Oracle AWR
-- page.
--
-- Run in SQL*Plus as a user allowed to read DBA_HIST_SNAPSHOT and V$DATABASE and to run
-- DBMS_WORKLOAD_REPOSITORY (AWR needs the Oracle Diagnostics Pack licence), for example:
--   sqlplus / as sysdba @OracleAWR.sql
-- Change the define below to report more or fewer days.

set echo off feedback off heading off pagesize 0 linesize 1500 trimspool on verify off

define days = 7

-- Builds the script that writes the reports, one block per instance start.
spool awr_reports_run.sql
select 'spool awr_' || s.dbid || '_' || s.instance_number || '_' || min(s.snap_id) || '_' || max(s.snap_id) || '.txt' || chr(10)
       || 'select output from table(dbms_workload_repository.awr_report_text('
       || s.dbid || ', ' || s.instance_number || ', ' || min(s.snap_id) || ', ' || max(s.snap_id) || '));' || chr(10)
       || 'spool off'
  from dba_hist_snapshot s
 where s.dbid = (select dbid from v$database)
   and s.end_interval_time > sysdate - &days
 group by s.dbid, s.instance_number, s.startup_time
having min(s.snap_id) < max(s.snap_id)
 order by s.instance_number, min(s.snap_id);
spool off

set termout off
@awr_reports_run.sql
set termout on
prompt AWR reports written to the current folder as awr_*.txt
exit
