/*
 * SQL error codes with explicit numbers, grouped in ranges: 1001 to 1008, 1101 to 1109, 1201 to
 * 1202, and 2001 to 2022; each number is fixed by hand, so reordering members leaves codes
 * unchanged.
 */
namespace TalleLin.Sql;

internal enum SqlErrorCode
{
    /// <summary>
    /// The 1001 group names faults in characters, literals, comments and identifiers of the
    /// statement text.
    /// </summary>
    UnexpectedCharacter = 1001,
    UnterminatedString = 1002,
    UnterminatedIdentifier = 1003,
    UnterminatedComment = 1004,
    InvalidNumber = 1005,
    InvalidBlob = 1006,
    InvalidParameter = 1007,
    EmptyIdentifier = 1008,
    /// <summary>
    /// The 1101 group covers token order, unsupported syntax, types, collations and statement
    /// count.
    /// </summary>
    UnexpectedToken = 1101,
    UnexpectedEnd = 1102,
    NotSupported = 1103,
    UnknownType = 1104,
    InvalidTypeParameters = 1105,
    UnknownCollation = 1106,
    EmptyStatement = 1107,
    MultipleStatements = 1108,
    InvalidClause = 1109,
    /// <summary>
    /// Limits on statement length and expression depth form their own 1200 group.
    /// </summary>
    StatementTooLong = 1201,
    ExpressionTooDeep = 1202,
    /// <summary>
    /// Codes from 2001 concern objects, columns, functions, types, parameters and transaction
    /// state.
    /// </summary>
    UnknownObject = 2001,
    UnknownColumn = 2002,
    AmbiguousColumn = 2003,
    UnknownFunction = 2004,
    WrongArgumentCount = 2005,
    TypeMismatch = 2006,
    AggregateNotAllowed = 2007,
    NotGrouped = 2008,
    ColumnCountMismatch = 2009,
    MissingParameter = 2010,
    ObjectExists = 2011,
    InvalidDefinition = 2012,
    UnknownSchema = 2013,
    GeneratedColumnAssignment = 2014,
    SystemObject = 2015,
    InvalidPragma = 2016,
    NotAllowedHere = 2017,
    InvalidTransactionState = 2018,
    ArithmeticError = 2019,
    ConversionFailed = 2020,
    SubqueryShape = 2021,
    InvalidArgument = 2022
}
