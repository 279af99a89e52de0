/*
 * Builds the Serilog SQL Server sink settings for two tables: application logs and request
 * performance logs. A lazily created shared instance serves as the access point. Each Get method
 * returns a new options object on every call, so callers may change the result without affecting
 * later calls. The column methods list extra columns filled from log event properties of the same
 * name, drop standard columns the tables do not use, and make ID a BIGINT primary key.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using Serilog.Sinks.MSSqlServer;

namespace GartaLin;

public class MSSqlHelper
{
    /// <summary>
    /// SyncRoot serializes the first creation of the instance. _instance is volatile so that the
    /// unlocked read in the getter sees a fully published instance.
    /// </summary>
    private static readonly object SyncRoot = new();
    private static volatile MSSqlHelper _instance;

    public static MSSqlHelper Instance
    {
        get
        {
            // Double-checked locking: the fast path skips the lock once the instance exists, and
            // the second check inside the lock stops two threads that raced past the first check
            // from each creating one.
            if (_instance != null)
                return _instance;

            lock (SyncRoot)
            {
                if (_instance != null)
                    return _instance;

                _instance = new MSSqlHelper();
            }

            return _instance;
        }
    }

    /// <summary>
    ///     Genera la configuración de opciones para el sink de SQL Server para los logs de la la API
    /// </summary>
    /// <returns></returns>
    public MSSqlServerSinkOptions GetLogsSinkOptions()
    {
        // Application logs go to the table log_AppLogs; every other sink option keeps its default.
        return new MSSqlServerSinkOptions
        {
            TableName = "log_AppLogs"
        };
    }

    /// <summary>
    ///     Genera la configuración de columnas para la tabla de log de la API
    /// </summary>
    /// <returns></returns>
    public ColumnOptions GetLogColumnsOptions()
    {
        // Each additional column is filled from the log event property named in PropertyName.
        // DataLength -1 on EventData asks the sink for an unbounded NVARCHAR length. The Exception
        // column options are given the name EventData, the same name as that additional column.
        var cOpts = new ColumnOptions
        {
            AdditionalColumns = new Collection<SqlColumn>
            {
                new()
                {
                    ColumnName = "Host",
                    PropertyName = "Host",
                    DataType = SqlDbType.NVarChar,
                    DataLength = 255,
                    AllowNull = true
                },
                new()
                {
                    ColumnName = "CompanyID",
                    PropertyName = "CompanyID",
                    DataType = SqlDbType.Int,
                    AllowNull = true
                },
                new()
                {
                    ColumnName = "UserID",
                    PropertyName = "UserID",
                    DataType = SqlDbType.Int,
                    AllowNull = true
                },
                new()
                {
                    ColumnName = "AppName",
                    PropertyName = "AppName",
                    DataType = SqlDbType.NVarChar,
                    DataLength = 255,
                    AllowNull = true
                },
                new()
                {
                    ColumnName = "Version",
                    PropertyName = "Version",
                    DataType = SqlDbType.NVarChar,
                    DataLength = 25,
                    AllowNull = true
                },
                new()
                {
                    ColumnName = "Operation",
                    PropertyName = "Operation",
                    DataType = SqlDbType.NVarChar,
                    DataLength = 255,
                    AllowNull = true
                },
                new()
                {
                    ColumnName = "EventData",
                    PropertyName = "EventData",
                    DataType = SqlDbType.NVarChar,
                    DataLength = -1,
                    AllowNull = true
                }
            },

            Exception =
            {
                ColumnName = "EventData"
            }
        };

        //Eliminar columnas estándar que no vamos a utilizar
        cOpts.Store.Remove(StandardColumn.Properties);
        // Removing a StandardColumn from Store means the sink neither creates nor writes that
        // column. Properties, MessageTemplate and Exception are dropped here, and the other
        // standard columns stay.
        cOpts.Store.Remove(StandardColumn.MessageTemplate);
        cOpts.Store.Remove(StandardColumn.Exception);

        //Agregar la columna ID
        cOpts.Id.ColumnName = "ID";
        // The Id column is named ID, used as the primary key and typed BIGINT; PrimaryKey refers
        // to the same object whose type is set on the next line.
        cOpts.PrimaryKey = cOpts.Id;
        cOpts.Id.DataType = SqlDbType.BigInt;

        return cOpts;
    }

    /// <summary>
    ///     Genera la configuración de opciones para el sink de SQL Server para los logs de performance de la API
    /// </summary>
    /// <returns></returns>
    public MSSqlServerSinkOptions GetPerformanceLogsSinkOptions()
    {
        // Request performance logs go to the table log_RequestLogs, with default options
        // otherwise.
        return new MSSqlServerSinkOptions
        {
            TableName = "log_RequestLogs"
        };
    }

    /// <summary>
    ///     Genera la configuración de columnas para la tabla de log de performance de la API
    /// </summary>
    /// <returns></returns>
    public ColumnOptions GetPerformanceLogColumnsOptions()
    {
        // Columns for request logs, filled from properties of the same names. Request and Response
        // have no DataLength set, so they keep the sink's default length for NVARCHAR.
        var cOpts = new ColumnOptions
        {
            AdditionalColumns = new Collection<SqlColumn>
            {
                new()
                {
                    // RequestTime is the only column that does not accept null, so every event
                    // written to this table must carry a RequestTime property.
                    ColumnName = "RequestTime",
                    PropertyName = "RequestTime",
                    DataType = SqlDbType.DateTime2,
                    AllowNull = false
                },
                new()
                {
                    ColumnName = "Request",
                    PropertyName = "Request",
                    DataType = SqlDbType.NVarChar,
                    AllowNull = true
                },
                new()
                {
                    ColumnName = "Response",
                    PropertyName = "Response",
                    DataType = SqlDbType.NVarChar,
                    AllowNull = true
                },
                new()
                {
                    ColumnName = "Host",
                    PropertyName = "Host",
                    DataType = SqlDbType.NVarChar,
                    DataLength = 255,
                    AllowNull = true
                },
                new()
                {
                    ColumnName = "AppName",
                    PropertyName = "AppName",
                    DataType = SqlDbType.NVarChar,
                    DataLength = 255,
                    AllowNull = true
                },
                new()
                {
                    ColumnName = "Version",
                    PropertyName = "Version",
                    DataType = SqlDbType.NVarChar,
                    DataLength = 25,
                    AllowNull = true
                },
                new()
                {
                    ColumnName = "Method",
                    PropertyName = "Method",
                    DataType = SqlDbType.NVarChar,
                    DataLength = 255,
                    AllowNull = true
                },
                new()
                {
                    ColumnName = "HttpMethod",
                    PropertyName = "HttpMethod",
                    DataType = SqlDbType.NVarChar,
                    DataLength = 25,
                    AllowNull = true
                },
                new()
                {
                    ColumnName = "StatusCode",
                    PropertyName = "StatusCode",
                    DataType = SqlDbType.NVarChar,
                    DataLength = 25,
                    AllowNull = true
                },
                new()
                {
                    ColumnName = "ElapsedTime",
                    PropertyName = "ElapsedTime",
                    DataType = SqlDbType.Int,
                    AllowNull = true
                },
                new()
                {
                    ColumnName = "MethodID",
                    PropertyName = "MethodID",
                    DataType = SqlDbType.Int,
                    AllowNull = true
                },
                new()
                {
                    ColumnName = "ApplicationID",
                    PropertyName = "ApplicationID",
                    DataType = SqlDbType.Int,
                    AllowNull = true
                },
                new()
                {
                    ColumnName = "UserID",
                    PropertyName = "UserID",
                    DataType = SqlDbType.Int,
                    AllowNull = true
                },
                new()
                {
                    ColumnName = "ResultCode",
                    PropertyName = "ResultCode",
                    DataType = SqlDbType.Int,
                    AllowNull = true
                }
            }
        };

        //Eliminar columnas estandar que no vamos a utilizar
        cOpts.Store.Remove(StandardColumn.TimeStamp);
        // Removes each standard column it names, including TimeStamp, Level and Message, so
        // request time is held in RequestTime. Removing MessageTemplate a second time has no
        // further effect.
        cOpts.Store.Remove(StandardColumn.Properties);
        cOpts.Store.Remove(StandardColumn.MessageTemplate);
        cOpts.Store.Remove(StandardColumn.Exception);
        cOpts.Store.Remove(StandardColumn.Level);
        cOpts.Store.Remove(StandardColumn.LogEvent);
        cOpts.Store.Remove(StandardColumn.Message);
        cOpts.Store.Remove(StandardColumn.MessageTemplate);

        //Agregar la columna ID
        cOpts.Id.ColumnName = "ID";
        // Same ID primary key setup as the application log table: BIGINT, named ID.
        cOpts.PrimaryKey = cOpts.Id;
        cOpts.Id.DataType = SqlDbType.BigInt;

        return cOpts;
    }
}
