/*
 * Stand-in for Windows' oleaut32.dll and the registry it writes, so that oblatro runs under Mono
 * on Linux: only LoadTypeLibEx and UnRegisterTypeLib, the calls the tool makes. The registry is a
 * text file named by TYPELIB_REGISTRY, else ~/.typelib-registry, holding a line a registration:
 * TypeLib\{GUID}\major.minor\lcid\syskind=path.
 * Mono drops the HRESULT of a PreserveSig = false import, so a failure raises the exception that
 * Marshal.GetExceptionForHR gives, as .NET Framework's marshaller does.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define E_NOTIMPL ( int )0x80004001
#define E_NOINTERFACE ( int )0x80004002
#define TYPE_E_REGISTRYACCESS ( int )0x8002801C
#define TYPE_E_CANTLOADLIBRARY ( int )0x80029C4A
#define REGKIND_REGISTER 1

/* Laid out as System.Runtime.InteropServices.ComTypes.TYPELIBATTR. */
typedef struct
{
    unsigned char guid[16];
    int32_t lcid;
    int32_t syskind;
    uint16_t major;
    uint16_t minor;
    uint16_t flags;
} LibAttr;

typedef struct
{
    void **vtbl;
    uint32_t refs;
    LibAttr attr;
} TypeLib;

static void Raise( int hr )
{
    void *( *getCorlib )( void ) = dlsym( RTLD_DEFAULT, "mono_get_corlib" );
    void *( *classFromName )( void *, const char *, const char * ) = dlsym( RTLD_DEFAULT, "mono_class_from_name" );
    void *( *methodFromName )( void *, const char *, int ) =
        dlsym( RTLD_DEFAULT, "mono_class_get_method_from_name" );
    void *( *invoke )( void *, void *, void **, void ** ) = dlsym( RTLD_DEFAULT, "mono_runtime_invoke" );
    void ( *raise )( void * ) = dlsym( RTLD_DEFAULT, "mono_raise_exception" );
    void *marshal = classFromName( getCorlib(), "System.Runtime.InteropServices", "Marshal" );
    void *args[] = { &hr };

    raise( invoke( methodFromName( marshal, "GetExceptionForHR", 1 ), NULL, args, NULL ) );
} // Raise

/* The little-endian value of n bytes at off, or 0 where they lie outside the data. */
static uint32_t Get( const unsigned char *data, long len, long off, int n )
{
    uint32_t value = 0;

    while( off >= 0 && off + n <= len && n > 0 )
    {
        n--;
        value = ( value << 8 ) | data[off + n];
    } // while
    return value;
} // Get

/* The whole file, NUL-terminated, or NULL when it cannot be read. */
static char *ReadAll( const char *path, long *len )
{
    FILE *file = fopen( path, "rb" );
    char *data = NULL;

    if( file != NULL && fseek( file, 0, SEEK_END ) == 0 && ( *len = ftell( file ) ) >= 0 )
    {
        rewind( file );
        data = calloc( 1, *len + 1 );
        if( fread( data, 1, *len, file ) != ( size_t )*len )
        {
            free( data );
            data = NULL;
        } // if
    } // if
    if( file != NULL )
    {
        fclose( file );
    } // if
    return data;
} // ReadAll

/* The file offset of a module's relative virtual address, from its section table, or -1. */
static long FileOffset( const unsigned char *data, long len, long pe, uint32_t rva )
{
    long section = pe + 24 + Get( data, len, pe + 20, 2 );
    int i;

    for( i = 0; i < ( int )Get( data, len, pe + 6, 2 ); i++, section += 40 )
    {
        uint32_t start = Get( data, len, section + 12, 4 );
        if( rva >= start && rva < start + Get( data, len, section + 16, 4 ) )
        {
            return Get( data, len, section + 20, 4 ) + ( long )( rva - start );
        } // if
    } // for
    return -1;
} // FileOffset

/*
 * The offset below the entry of the resource directory at dir that is named name, or has the id
 * id when name is NULL, or is the first when id is 0 as well; -1 when there is none.
 */
static long Entry( const unsigned char *data, long len, long root, long dir, const char *name, uint32_t id )
{
    int count = ( dir < 0 ) ? 0 : Get( data, len, dir + 12, 2 ) + Get( data, len, dir + 14, 2 );
    long entry;
    int i;
    int c;

    for( i = 0, entry = dir + 16; i < count; i++, entry += 8 )
    {
        uint32_t key = Get( data, len, entry, 4 );
        long text = root + ( key & 0x7FFFFFFF );
        int match = ( name == NULL ) ? ( id == 0 || key == id ) :
            ( ( key & 0x80000000 ) != 0 && Get( data, len, text, 2 ) == strlen( name ) );
        for( c = 0; name != NULL && match && name[c] != 0; c++ )
        {
            match = Get( data, len, text + 2 + 2 * c, 2 ) == ( unsigned char )name[c];
        } // for
        if( match )
        {
            return root + ( Get( data, len, entry + 4, 4 ) & 0x7FFFFFFF );
        } // if
    } // for
    return -1;
} // Entry

/* Reads the attributes from the MSFT header at off; 0 when there is no type library there. */
static int ReadAttr( const unsigned char *data, long len, long off, LibAttr *attr )
{
    uint32_t varflags = Get( data, len, off + 20, 4 );
    long dir;
    long guid;

    if( off < 0 || off + 0x54 > len || memcmp( data + off, "MSFT", 4 ) != 0 )
    {
        return 0;
    } // if
    dir = off + 0x54 + ( ( varflags & 0x100 ) ? 4 : 0 ) + 4L * Get( data, len, off + 32, 4 );
    guid = off + Get( data, len, dir + 5 * 16, 4 ) + ( long )Get( data, len, off + 8, 4 );
    if( dir + 6 * 16 > len || guid + 16 > len )
    {
        return 0;
    } // if
    memcpy( attr->guid, data + guid, 16 );
    attr->lcid = Get( data, len, off + 12, 4 );
    attr->syskind = varflags & 0x0F;
    attr->major = Get( data, len, off + 24, 2 );
    attr->minor = Get( data, len, off + 26, 2 );
    attr->flags = Get( data, len, off + 28, 2 );
    return attr->syskind < 4;
} // ReadAttr

/* A type library file, a module's TYPELIB resource 1, or resource N of the module for path\N. */
static int Load( const char *path, LibAttr *attr )
{
    long len = 0;
    unsigned char *data = ( unsigned char * )ReadAll( path, &len );
    const char *number = strrchr( path, '\\' );
    uint32_t id = 1;
    long off = 0;
    int found;

    if( data == NULL && number != NULL && number[1] != 0 && number[1 + strspn( number + 1, "0123456789" )] == 0 )
    {
        char *module = strndup( path, number - path );
        id = atoi( number + 1 );
        data = ( unsigned char * )ReadAll( module, &len );
        free( module );
    } // if
    if( data != NULL && len >= 2 && memcmp( data, "MZ", 2 ) == 0 )
    {
        long pe = Get( data, len, 0x3C, 4 );
        long opt = pe + 24;
        long rva = Get( data, len, opt + ( Get( data, len, opt, 2 ) == 0x20B ? 112 : 96 ) + 2 * 8, 4 );
        long root = ( pe + 4 <= len && memcmp( data + pe, "PE\0\0", 4 ) == 0 ) ? FileOffset( data, len, pe, rva ) : -1;
        long entry = Entry( data, len, root, Entry( data, len, root, Entry( data, len, root, root, "TYPELIB", 0 ),
            NULL, id ), NULL, 0 );
        long size = Get( data, len, entry + 4, 4 );
        off = ( root < 0 || entry < 0 ) ? -1 : FileOffset( data, len, pe, Get( data, len, entry, 4 ) );
        len = ( off < 0 || off + size > len ) ? 0 : off + size;
    } // if
    found = data != NULL && ReadAttr( data, len, off, attr );
    free( data );
    return found;
} // Load

static void Key( char *key, const unsigned char *g, uint16_t major, uint16_t minor, int32_t lcid, int32_t syskind )
{
    static const char *kinds[] = { "win16", "win32", "mac", "win64" };

    sprintf( key, "TypeLib\\{%08X-%04X-%04X-%02X%02X-%02X%02X%02X%02X%02X%02X}\\%x.%x\\%x\\%s",
        Get( g, 16, 0, 4 ), Get( g, 16, 4, 2 ), Get( g, 16, 6, 2 ), g[8], g[9], g[10], g[11], g[12], g[13], g[14],
        g[15], major, minor, ( uint32_t )lcid, kinds[syskind & 3] );
} // Key

/* Drops the registry's lines for key and adds key=path unless path is NULL; the lines dropped, or -1. */
static int Rewrite( const char *key, const char *path )
{
    const char *name = getenv( "TYPELIB_REGISTRY" );
    char home[4096];
    long len = 0;
    char *text;
    char *line;
    FILE *file;
    int dropped = 0;

    if( name == NULL )
    {
        snprintf( home, sizeof home, "%s/.typelib-registry", getenv( "HOME" ) );
        name = home;
    } // if
    text = ReadAll( name, &len );
    file = fopen( name, "w" );
    for( line = ( text != NULL ) ? strtok( text, "\n" ) : NULL; file != NULL && line != NULL; line = strtok( NULL, "\n" ) )
    {
        if( strncmp( line, key, strlen( key ) ) == 0 && line[strlen( key )] == '=' )
        {
            dropped++;
        }
        else
        {
            fprintf( file, "%s\n", line );
        } // if
    } // for
    if( file != NULL && path != NULL )
    {
        fprintf( file, "%s=%s\n", key, path );
    } // if
    free( text );
    return ( file != NULL && fclose( file ) == 0 ) ? dropped : -1;
} // Rewrite

static uint32_t AddRef( TypeLib *self )
{
    return ++self->refs;
} // AddRef

static int QueryInterface( TypeLib *self, const unsigned char *iid, void **object )
{
    static const unsigned char tail[] = { 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46 };
    uint32_t data1 = Get( iid, 4, 0, 4 );

    *object = NULL;
    if( ( data1 != 0 && data1 != 0x00020402 ) || memcmp( iid + 4, tail, sizeof tail ) != 0 )
    {
        return E_NOINTERFACE;
    } // if
    *object = self;
    AddRef( self );
    return 0;
} // QueryInterface

static uint32_t Release( TypeLib *self )
{
    uint32_t refs = --self->refs;

    if( refs == 0 )
    {
        free( self );
    } // if
    return refs;
} // Release

static int GetLibAttr( TypeLib *self, LibAttr **attr )
{
    *attr = malloc( sizeof **attr );
    **attr = self->attr;
    return 0;
} // GetLibAttr

static void ReleaseTLibAttr( TypeLib *self, LibAttr *attr )
{
    free( attr );
} // ReleaseTLibAttr

static int NotImplemented( void )
{
    return E_NOTIMPL;
} // NotImplemented

int LoadTypeLibEx( char *path16, int regkind, TypeLib **typeLib )
{
    static void *vtbl[] = { QueryInterface, AddRef, Release, NotImplemented, NotImplemented, NotImplemented,
        NotImplemented, GetLibAttr, NotImplemented, NotImplemented, NotImplemented, NotImplemented, ReleaseTLibAttr };
    size_t inLeft = 0;
    size_t outLeft;
    char *path;
    char *out;
    iconv_t utf8 = iconv_open( "UTF-8", "UTF-16LE" );
    TypeLib *lib = calloc( 1, sizeof *lib );
    char key[128];
    int hr = 0;

    while( path16[inLeft] != 0 || path16[inLeft + 1] != 0 )
    {
        inLeft += 2;
    } // while
    outLeft = inLeft * 2;
    path = out = calloc( 1, outLeft + 1 );
    iconv( utf8, &path16, &inLeft, &out, &outLeft );
    iconv_close( utf8 );
    *typeLib = NULL;
    if( !Load( path, &lib->attr ) )
    {
        hr = TYPE_E_CANTLOADLIBRARY;
    }
    else if( regkind == REGKIND_REGISTER )
    {
        Key( key, lib->attr.guid, lib->attr.major, lib->attr.minor, lib->attr.lcid, lib->attr.syskind );
        hr = ( Rewrite( key, path ) < 0 ) ? TYPE_E_REGISTRYACCESS : 0;
    } // if
    free( path );
    if( hr != 0 )
    {
        free( lib );
        Raise( hr );
    } // if
    lib->vtbl = vtbl;
    lib->refs = 1;
    *typeLib = lib;
    return 0;
} // LoadTypeLibEx

int UnRegisterTypeLib( const unsigned char *guid, uint16_t major, uint16_t minor, int32_t lcid, int32_t syskind )
{
    char key[128];

    Key( key, guid, major, minor, lcid, syskind );
    if( Rewrite( key, NULL ) <= 0 )
    {
        Raise( TYPE_E_REGISTRYACCESS );
    } // if
    return 0;
} // UnRegisterTypeLib
