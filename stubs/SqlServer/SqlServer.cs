// Stand-in for SQL Server, which can't be had here: a TDS listener on loopback port 1433 that speaks as
// much of the protocol as Mono's System.Data.SqlClient needs (PRELOGIN, LOGIN7, SQL batch, RPC of
// sp_executesql) and hands each statement with its parameters to SQLite in a database file.
// Usage: SqlServer <schema.sql> <database file>; the schema runs when the database file is new.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

static class SqlServer
{
    const byte NVARCHAR = 0xE7, VARBINARY = 0xA5, GUID = 0x24, INTN = 0x26, FLTN = 0x6D, DATETIMN = 0x6F;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    static void Main( string[] args )
    {
        string connectionString = "Data Source=" + args[1];
        bool created = !File.Exists( args[1] );
        using ( var db = new SqliteConnection( connectionString ) )
        {
            db.Open();
            if ( created )
            {
                new SqliteCommand( File.ReadAllText( args[0] ), db ).ExecuteNonQuery();
            }
        }
        var listener = new TcpListener( IPAddress.Loopback, 1433 );
        listener.Start();
        Console.WriteLine( "SQL Server stand-in listening on loopback port 1433, database {0}", args[1] );
        while ( true )
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread( () => Serve( client, connectionString ) ).Start();
        }
    }

    static void Serve( TcpClient client, string connectionString )
    {
        using ( client )
        using ( var db = new SqliteConnection( connectionString ) )
        {
            db.Open();
            client.NoDelay = true;
            Stream stream = client.GetStream();
            byte type;
            byte[] request;
            while ( ( request = Receive( stream, out type ) ) != null )
            {
                var reply = new BinaryWriter( new MemoryStream() );
                if ( type == 0x12 )
                {
                    // PRELOGIN: VERSION 16.0, ENCRYPTION not supported
                    reply.Write( new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 } );
                }
                else if ( type == 0x10 )
                {
                    // LOGIN7: ENVCHANGE of the collation, LOGINACK for TDS 7.4, DONE
                    Token( reply, 0xE3, w => { w.Write( (byte)7 ); w.Write( (byte)5 ); w.Write( Collation ); w.Write( (byte)0 ); } );
                    // The login's user name and password are never read: each LOGIN7 gets a
                    // LOGINACK, while SQL Server checks them and refuses a bad login.
                    Token( reply, 0xAD, w => { w.Write( (byte)1 ); w.Write( new byte[] { 0x74, 0, 0, 4 } ); BVarChar( w, "SqlServer" ); w.Write( new byte[] { 16, 0, 0, 0 } ); } );
                    Done( reply, 0, 0 );
                }
                else
                {
                    reply = Execute( db, type, new BinaryReader( new MemoryStream( request ) ) );
                }
                Send( stream, ( (MemoryStream)reply.BaseStream ).ToArray() );
            }
        }
    }

    // A SQL batch (0x01) or an RPC of sp_executesql (0x03): its rows or row count, or SQL Server's error token.
    static BinaryWriter Execute( SqliteConnection db, byte type, BinaryReader request )
    {
        var reply = new BinaryWriter( new MemoryStream() );
        try
        {
            request.BaseStream.Position = request.ReadInt32();
            SqliteCommand command = db.CreateCommand();
            if ( type == 0x01 )
            {
                command.CommandText = Encoding.Unicode.GetString( request.ReadBytes( (int)( request.BaseStream.Length - request.BaseStream.Position ) ) );
            }
            else
            {
                // The procedure ID in these six bytes is skipped, so any RPC runs as
                // sp_executesql; SQL Server runs the procedure it names.
                request.ReadBytes( 6 );
                string name;
                command.CommandText = (string)Parameter( request, out name );
                Parameter( request, out name );
                while ( request.BaseStream.Position < request.BaseStream.Length )
                {
                    object value = Parameter( request, out name );
                    command.Parameters.AddWithValue( name, value );
                }
            }
            // Statements run in SQLite's dialect: T-SQL that SQLite lacks fails here though SQL
            // Server would run it.
            using ( SqliteDataReader reader = command.ExecuteReader() )
            {
                if ( reader.FieldCount == 0 )
                {
                    Done( reply, 0x10, reader.RecordsAffected );
                    return reply;
                }
                var types = new byte[reader.FieldCount];
                reply.Write( (byte)0x81 );
                reply.Write( (ushort)types.Length );
                for ( int i = 0; i < types.Length; i++ )
                {
                    Type fieldType = reader.GetFieldType( i );
                    // Integer, real and blob values go out as 8-byte bigint, float and varbinary,
                    // all else as nvarchar, so COUNT(*) arrives as bigint where SQL Server sends
                    // int.
                    types[i] = fieldType == typeof( long ) ? INTN : fieldType == typeof( double ) ? FLTN : fieldType == typeof( byte[] ) ? VARBINARY : NVARCHAR;
                    reply.Write( 0 );
                    reply.Write( (ushort)1 );
                    reply.Write( types[i] );
                    if ( types[i] == INTN || types[i] == FLTN )
                    {
                        reply.Write( (byte)8 );
                    }
                    else
                    {
                        reply.Write( (ushort)8000 );
                        if ( types[i] == NVARCHAR )
                        {
                            reply.Write( Collation );
                        }
                    }
                    BVarChar( reply, reader.GetName( i ) );
                }
                long rows = 0;
                for ( ; reader.Read(); rows++ )
                {
                    reply.Write( (byte)0xD1 );
                    for ( int i = 0; i < types.Length; i++ )
                    {
                        object value = reader.GetValue( i );
                        if ( value is DBNull )
                        {
                            reply.Write( types[i] == INTN || types[i] == FLTN ? new byte[] { 0 } : new byte[] { 0xFF, 0xFF } );
                        }
                        else if ( types[i] == INTN )
                        {
                            reply.Write( (byte)8 );
                            reply.Write( Convert.ToInt64( value ) );
                        }
                        else if ( types[i] == FLTN )
                        {
                            reply.Write( (byte)8 );
                            reply.Write( Convert.ToDouble( value ) );
                        }
                        else
                        {
                            byte[] bytes = value as byte[] ?? Encoding.Unicode.GetBytes( Convert.ToString( value, CultureInfo.InvariantCulture ) );
                            reply.Write( (ushort)bytes.Length );
                            reply.Write( bytes );
                        }
                    }
                }
                Done( reply, 0x10, rows );
            }
        }
        catch ( Exception e )
        {
            reply = new BinaryWriter( new MemoryStream() );
            // Every error goes out as number 50000, state 1, class 16 with SQLite's message; SQL
            // Server sends its own number and text, such as 2627 for a violated unique constraint.
            Token( reply, 0xAA, w => { w.Write( 50000 ); w.Write( (byte)1 ); w.Write( (byte)16 ); w.Write( (ushort)e.Message.Length ); w.Write( Encoding.Unicode.GetBytes( e.Message ) ); BVarChar( w, "SqlServer" ); BVarChar( w, "" ); w.Write( 1 ); } );
            Done( reply, 2, 0 );
        }
        return reply;
    }

    // One RPC parameter: its name, status flags, TYPE_INFO and value.
    static object Parameter( BinaryReader request, out string name )
    {
        name = Encoding.Unicode.GetString( request.ReadBytes( request.ReadByte() * 2 ) );
        request.ReadByte();
        byte type = request.ReadByte();
        if ( type == NVARCHAR )
        {
            request.ReadBytes( 7 );
            int length = request.ReadUInt16();
            return length == 0xFFFF ? DBNull.Value : (object)Encoding.Unicode.GetString( request.ReadBytes( length ) );
        }
        request.ReadByte();
        byte[] value = request.ReadBytes( request.ReadByte() );
        if ( value.Length == 0 )
        {
            return DBNull.Value;
        }
        switch ( type )
        {
            case GUID: return new Guid( value );
            case FLTN: return value.Length == 8 ? BitConverter.ToDouble( value, 0 ) : BitConverter.ToSingle( value, 0 );
            case DATETIMN: return new DateTime( 1900, 1, 1 ).AddDays( BitConverter.ToInt32( value, 0 ) ).AddTicks( BitConverter.ToUInt32( value, 4 ) * 100000L / 3 );
        }
        // Integer parameters and other types end up here as an error, where SQL Server accepts
        // them.
        throw new NotSupportedException( "TDS type 0x" + type.ToString( "X2" ) + " is not supported" );
    }

    static void Token( BinaryWriter reply, byte token, Action<BinaryWriter> write )
    {
        var body = new MemoryStream();
        write( new BinaryWriter( body ) );
        reply.Write( token );
        reply.Write( (ushort)body.Length );
        reply.Write( body.ToArray() );
    }

    static void BVarChar( BinaryWriter writer, string text )
    {
        writer.Write( (byte)text.Length );
        writer.Write( Encoding.Unicode.GetBytes( text ) );
    }

    static void Done( BinaryWriter reply, ushort status, long rows )
    {
        reply.Write( (byte)0xFD );
        reply.Write( status );
        reply.Write( (ushort)0 );
        reply.Write( rows );
    }

    static byte[] Receive( Stream stream, out byte type )
    {
        var message = new MemoryStream();
        var header = new byte[8];
        do
        {
            if ( !ReadFully( stream, header ) )
            {
                type = 0;
                return null;
            }
            var body = new byte[( header[2] << 8 | header[3] ) - 8];
            ReadFully( stream, body );
            message.Write( body, 0, body.Length );
        }
        while ( ( header[1] & 1 ) == 0 );
        type = header[0];
        return message.ToArray();
    }

    static bool ReadFully( Stream stream, byte[] buffer )
    {
        for ( int read = 0, n; read < buffer.Length; read += n )
        {
            if ( ( n = stream.Read( buffer, read, buffer.Length - read ) ) == 0 )
            {
                return false;
            }
        }
        return true;
    }

    // Replies as tabular result packets (0x04) of at most 4096 bytes, the last with the end-of-message flag.
    static void Send( Stream stream, byte[] reply )
    {
        for ( int offset = 0; ; offset += 4088 )
        {
            int length = Math.Min( 4088, reply.Length - offset );
            bool last = offset + length == reply.Length;
            stream.Write( new byte[] { 4, (byte)( last ? 1 : 0 ), (byte)( ( length + 8 ) >> 8 ), (byte)( length + 8 ), 0, 0, 1, 0 }, 0, 8 );
            stream.Write( reply, offset, length );
            if ( last )
            {
                return;
            }
        }
    }
}
