using System;
using System.Linq;
using System.Data;
using ADODB;
using System.Diagnostics;

namespace RalbeNo.Utility
{
    /// <summary>
    /// Runs text commands over an open ADODB connection and exposes recordsets as IDataReader.
    /// </summary>
    class MDXAdodbExecutor
    {
        #region Constructor
        internal MDXAdodbExecutor(Connection adodbConnection)
        {
            Connection = adodbConnection;
        }
        internal MDXAdodbExecutor(Connection adodbConnection, string cubeName)
        {
            Connection = adodbConnection;
            CubeName = cubeName;
        }
        #endregion
        #region Properties
        public Connection Connection
        {
            get;
            set;
        }

        public string CubeName
        {
            get;
            set;
        }
        #endregion
        #region Public Methods
        public bool ExecuteReader(string commandText, out IDataReader adodbDataReader)
        {
            Command adodbCommand = GetCommand(this.Connection);
            return ExecuteReader(commandText, adodbCommand, out adodbDataReader);
        }
        public bool ExecuteNonQuery(string commandText)
        {
            Command adodbCommand = GetCommand(Connection);
            return ExecuteNonQuery(commandText, adodbCommand);
        }

        public bool ExecuteScalar(string commandText, int ordinal, out double value)
        {
            value = Double.NaN;
            IDataReader adodbDataReader = null;
            if (!ExecuteReader(commandText, out adodbDataReader))
                return false;
            // The reader is disposed here, which closes the recordset.
            using (adodbDataReader)
            {
                if (adodbDataReader.Read())
                {
                    // No rows or a null cell leaves value as NaN yet still returns true; only a
                    // failed execute returns false.
                    if (!adodbDataReader.IsDBNull(ordinal))
                        value = Convert.ToDouble(adodbDataReader.GetValue(ordinal));
                }
            }
            return true;
        }
        #endregion
        #region Private Methods
        protected Command GetCommand(Connection adodbConnection)
        {
            Debug.Assert(adodbConnection != null);
            // State 1 is adStateOpen; the connection must already be open.
            Debug.Assert(adodbConnection.State == 1);// adStateOpen
            Command adodbCommand = new CommandClass();
            // This our instance of command object.
            adodbCommand.ActiveConnection = adodbConnection;
            adodbCommand.CommandType = CommandTypeEnum.adCmdText;
            // The timeout is 1800 seconds, to leave room for long-running queries.
            adodbCommand.CommandTimeout = 1800;
            return adodbCommand;
        }
        protected bool ExecuteReader(string commandText, Command adodbCommand, out IDataReader adodbDataReader)
        {
            Debug.Assert(adodbCommand != null);
            Debug.Assert(!String.IsNullOrEmpty(commandText));
            adodbDataReader = null;
            bool success = false;
            try
            {
                // Commands are plain text with no parameters; values must already be inside
                // commandText.
                Debug.Assert(adodbCommand.Parameters.Count == 0);
                adodbCommand.CommandText = commandText;
                object recordsAffected = null;
                // The options are adCmdText, matching the CommandType set in GetCommand.
                adodbDataReader = new AdodbDataReader(adodbCommand.Execute(out recordsAffected, Type.Missing, (int)CommandTypeEnum.adCmdText));
                success = true;
            }
            catch (Exception exception)
            {
                // Rethrowing this way resets the stack trace; failures surface as exceptions,
                // so false is never returned.
                throw exception;
            }
            return success;
        }
        protected bool ExecuteNonQuery(string commandText, Command adodbCommand)
        {
            Debug.Assert(adodbCommand != null);
            Debug.Assert(!String.IsNullOrEmpty(commandText));

            bool success = false;
            try
            {
                Debug.Assert(adodbCommand.Parameters.Count == 0);
                adodbCommand.CommandText = commandText;
                object recordsAffected = null;
                adodbCommand.Execute(out recordsAffected, Type.Missing, (int)CommandTypeEnum.adCmdText);
                success = true;
            }
            catch (Exception exception)
            {
                throw exception;
            }
            return success;
        }
        #endregion

        //MDXDataReader classes.
        #region Class AdodbDataReader
        private class AdodbDataReader : IDataReader
        {
            private Recordset _rs = null;
            /// <summary>
            /// Marks that Read has not been called yet, so the first Read moves to the first row
            /// and does not skip it.
            /// </summary>
            private bool _bof = true;
            #region Constructor
            internal AdodbDataReader(Recordset rs)
            {
                Debug.Assert(rs != null);
                _rs = rs;
            }
            #endregion
            #region IDataReader Implementation
            public void Close()
            {
                // Close can be called more than once; after it, _rs is null and every other member
                // but IsClosed fails its assert or throws.
                if (_rs != null && _rs.State == 1)
                    _rs.Close();
                _rs = null;
            }
            public int Depth
            {
                get { throw new NotImplementedException(); }
            }
            public System.Data.DataTable GetSchemaTable()
            {
                System.Data.DataTable schemaTable = new DataTable();
                schemaTable.Columns.Add("Name", typeof(System.String));
                for (int i = 0; i < this.FieldCount; ++i)
                {
                    // For this SSAS caption column the row holds the current value, not the field
                    // name, so it depends on the recordset position.
                    if(_rs.Fields[i].Name == "[Measures].[MeasuresLevel].[MEMBER_CAPTION]")
                    {
                        // Only for MS SSAS work. Caption is not such important, because of compatibility with other server types.
                        schemaTable.Rows.Add(_rs.Fields[i].Value.ToString());
                    }
                    else
                        schemaTable.Rows.Add(_rs.Fields[i].Name);
                }
                return schemaTable;
            }
            public bool IsClosed
            {
                // Reports closed at end of data and after Close.
                get { return (_rs == null || _rs.EOF); }
            }
            public bool NextResult()
            {
                throw new NotImplementedException();
            }
            public bool Read()
            {
                Debug.Assert(_rs != null);
                if (!_rs.EOF)
                {
                    if (_bof)
                    {
                        _bof = false;
                        _rs.MoveFirst();
                    }
                    else
                        _rs.MoveNext();
                    // After the first call this moves forward one row; false once EOF is reached.
                    return !_rs.EOF;
                }
                else
                    return false;
            }
            public int RecordsAffected
            {
                get { throw new NotImplementedException(); }
            }
            #endregion
            #region IDataRecord Implementation
            public int FieldCount
            {
                get 
                {
                    Debug.Assert(_rs != null);
                    return _rs.Fields.Count;
                }
            }
            public bool GetBoolean(int i)
            {
                Debug.Assert(_rs != null);
                return Convert.ToBoolean(_rs.Fields[i].Value);
            }
            public byte GetByte(int i)
            {
                throw new NotImplementedException();
            }
            public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
            {
                throw new NotImplementedException();
            }
            public char GetChar(int i)
            {
                throw new NotImplementedException();
            }
            public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
            {
                throw new NotImplementedException();
            }
            public IDataReader GetData(int i)
            {
                throw new NotImplementedException();
            }
            public string GetDataTypeName(int i)
            {
                throw new NotImplementedException();
            }
            public DateTime GetDateTime(int i)
            {
                Debug.Assert(_rs != null);
                return Convert.ToDateTime(_rs.Fields[i].Value);
            }
            public decimal GetDecimal(int i)
            {
                throw new NotImplementedException();
            }
            public double GetDouble(int i)
            {
                Debug.Assert(_rs != null);
                return Convert.ToDouble(_rs.Fields[i].Value);
            }
            public Type GetFieldType(int i)
            {
                Debug.Assert(_rs != null);
                // The type comes from the current value, so a null field gives DBNull's type or
                // fails, not the column type.
                return _rs.Fields[i].Value.GetType();
            }
            public float GetFloat(int i)
            {
                throw new NotImplementedException();
            }
            public Guid GetGuid(int i)
            {
                throw new NotImplementedException();
            }
            public short GetInt16(int i)
            {
                throw new NotImplementedException();
            }
            public int GetInt32(int i)
            {
                Debug.Assert(_rs != null);
                return Convert.ToInt32(_rs.Fields[i].Value);
            }
            public long GetInt64(int i)
            {
                return Convert.ToInt64(GetValue(i));
            }
            public string GetName(int i)
            {
                Debug.Assert(_rs != null);
                return _rs.Fields[i].Name;
            }
            public int GetOrdinal(string name)
            {
                throw new NotImplementedException();
            }
            public string GetString(int i)
            {
                return Convert.ToString(GetValue(i));
            }
            public object GetValue(int i)
            {
                Debug.Assert(_rs != null);
                return _rs.Fields[i].Value;
            }

            public int GetValues(object[] values)
            {
                throw new NotImplementedException();
            }

            public bool IsDBNull(int i)
            {
                // Compares with the DBNull singleton; a null reference is not treated as DBNull.
                return GetValue(i) == System.DBNull.Value;
            }
            public object this[string name]
            {
                get { throw new NotImplementedException(); }
            }
            public object this[int i]
            {
                get { return GetValue(i); }
            }
            #endregion


            // Dispose Pattern.
            private bool disposed = false;
            // Implement IDisposable.
            // Do not make this method virtual.
            // A derived class should not be able to override this method.
            public void Dispose()
            {
                Dispose(true);
                // This object will be cleaned up by the Dispose method.
                // Therefore, you should call GC.SupressFinalize to
                // take this object off the finalization queue 
                // and prevent finalization code for this object
                // from executing a second time.
                GC.SuppressFinalize(this);
            }

            // Dispose(bool disposing) executes in two distinct scenarios.
            // If disposing equals true, the method has been called directly
            // or indirectly by a user's code. Managed and unmanaged resources
            // can be disposed.
            // If disposing equals false, the method has been called by the 
            // runtime from inside the finalizer and you should not reference 
            // other objects. Only unmanaged resources can be disposed.
            protected virtual void Dispose(bool disposing)
            {
                // Check to see if Dispose has already been called.
                if (!disposed)
                {
                    // If disposing equals true, dispose all managed 
                    // and unmanaged resources.
                    if (disposing)
                    {
                        // Dispose managed resources.
                    }

                    // Call the appropriate methods to clean up 
                    // unmanaged resources here.
                    // If disposing is false, 
                    // only the following code is executed.
                    Close();

                    // Note disposing has been done.
                    disposed = true;

                }
            }

            // Use C# destructor syntax for finalization code.
            // This destructor will run only if the Dispose method 
            // does not get called.
            // It gives your base class the opportunity to finalize.
            // Do not provide destructors in types derived from this class.
            ~AdodbDataReader()
            {
                // Do not re-create Dispose clean-up code here.
                // Calling Dispose(false) is optimal in terms of
                // readability and maintainability.
                Dispose(false);
            }
        }
        #endregion
    }
}
