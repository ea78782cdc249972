namespace TalleLin.Resources {
    using System;
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Build.Tasks.StronglyTypedResourceBuilder", "15.1.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class EngineMessages {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal EngineMessages() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.Equals(null, resourceMan)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("TalleLin.Resources.EngineMessages", typeof(EngineMessages).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string AssignmentNotExact {
            get {
                return ResourceManager.GetString("AssignmentNotExact", resourceCulture);
            }
        }
        
        internal static string AssignmentParseFailed {
            get {
                return ResourceManager.GetString("AssignmentParseFailed", resourceCulture);
            }
        }
        
        internal static string BTreeCorrupt {
            get {
                return ResourceManager.GetString("BTreeCorrupt", resourceCulture);
            }
        }
        
        internal static string BuilderKeysNotSorted {
            get {
                return ResourceManager.GetString("BuilderKeysNotSorted", resourceCulture);
            }
        }
        
        internal static string BulkCopyAborted {
            get {
                return ResourceManager.GetString("BulkCopyAborted", resourceCulture);
            }
        }
        
        internal static string BulkCopyBatchSizeInvalid {
            get {
                return ResourceManager.GetString("BulkCopyBatchSizeInvalid", resourceCulture);
            }
        }
        
        internal static string BulkCopyColumnCountMismatch {
            get {
                return ResourceManager.GetString("BulkCopyColumnCountMismatch", resourceCulture);
            }
        }
        
        internal static string BulkCopyColumnNotFound {
            get {
                return ResourceManager.GetString("BulkCopyColumnNotFound", resourceCulture);
            }
        }
        
        internal static string BulkCopyDestinationRequired {
            get {
                return ResourceManager.GetString("BulkCopyDestinationRequired", resourceCulture);
            }
        }
        
        internal static string BulkCopyGeneratedColumn {
            get {
                return ResourceManager.GetString("BulkCopyGeneratedColumn", resourceCulture);
            }
        }
        
        internal static string BulkCopyMappingIncomplete {
            get {
                return ResourceManager.GetString("BulkCopyMappingIncomplete", resourceCulture);
            }
        }
        
        internal static string BulkCopySourceColumnNotFound {
            get {
                return ResourceManager.GetString("BulkCopySourceColumnNotFound", resourceCulture);
            }
        }
        
        internal static string BulkCopyTableNotFound {
            get {
                return ResourceManager.GetString("BulkCopyTableNotFound", resourceCulture);
            }
        }
        
        internal static string BulkCopyTimedOut {
            get {
                return ResourceManager.GetString("BulkCopyTimedOut", resourceCulture);
            }
        }
        
        internal static string BusySnapshot {
            get {
                return ResourceManager.GetString("BusySnapshot", resourceCulture);
            }
        }
        
        internal static string CatalogAlreadyExists {
            get {
                return ResourceManager.GetString("CatalogAlreadyExists", resourceCulture);
            }
        }
        
        internal static string CheckViolation {
            get {
                return ResourceManager.GetString("CheckViolation", resourceCulture);
            }
        }
        
        internal static string CollationVersionUnsupported {
            get {
                return ResourceManager.GetString("CollationVersionUnsupported", resourceCulture);
            }
        }
        
        internal static string ColumnNotFound {
            get {
                return ResourceManager.GetString("ColumnNotFound", resourceCulture);
            }
        }
        
        internal static string CommandConnectionRequired {
            get {
                return ResourceManager.GetString("CommandConnectionRequired", resourceCulture);
            }
        }
        
        internal static string CommandTextRequired {
            get {
                return ResourceManager.GetString("CommandTextRequired", resourceCulture);
            }
        }
        
        internal static string CommandTimedOut {
            get {
                return ResourceManager.GetString("CommandTimedOut", resourceCulture);
            }
        }
        
        internal static string CommandTimeoutInvalid {
            get {
                return ResourceManager.GetString("CommandTimeoutInvalid", resourceCulture);
            }
        }
        
        internal static string CommandTransactionMismatch {
            get {
                return ResourceManager.GetString("CommandTransactionMismatch", resourceCulture);
            }
        }
        
        internal static string ConnectionAlreadyOpen {
            get {
                return ResourceManager.GetString("ConnectionAlreadyOpen", resourceCulture);
            }
        }
        
        internal static string ConnectionChangeDatabase {
            get {
                return ResourceManager.GetString("ConnectionChangeDatabase", resourceCulture);
            }
        }
        
        internal static string ConnectionDataSourceRequired {
            get {
                return ResourceManager.GetString("ConnectionDataSourceRequired", resourceCulture);
            }
        }
        
        internal static string ConnectionNotOpen {
            get {
                return ResourceManager.GetString("ConnectionNotOpen", resourceCulture);
            }
        }
        
        internal static string ConnectionStringInvalidValue {
            get {
                return ResourceManager.GetString("ConnectionStringInvalidValue", resourceCulture);
            }
        }
        
        internal static string ConnectionStringUnknownKey {
            get {
                return ResourceManager.GetString("ConnectionStringUnknownKey", resourceCulture);
            }
        }
        
        internal static string ConnectionStringWhileOpen {
            get {
                return ResourceManager.GetString("ConnectionStringWhileOpen", resourceCulture);
            }
        }
        
        internal static string DatabaseBusy {
            get {
                return ResourceManager.GetString("DatabaseBusy", resourceCulture);
            }
        }
        
        internal static string DatabaseFileAlreadyExists {
            get {
                return ResourceManager.GetString("DatabaseFileAlreadyExists", resourceCulture);
            }
        }
        
        internal static string DatabaseFileNotFound {
            get {
                return ResourceManager.GetString("DatabaseFileNotFound", resourceCulture);
            }
        }
        
        internal static string DatabaseFull {
            get {
                return ResourceManager.GetString("DatabaseFull", resourceCulture);
            }
        }
        
        internal static string DatabaseInUseByOtherProcess {
            get {
                return ResourceManager.GetString("DatabaseInUseByOtherProcess", resourceCulture);
            }
        }
        
        internal static string DatabaseNotEncrypted {
            get {
                return ResourceManager.GetString("DatabaseNotEncrypted", resourceCulture);
            }
        }
        
        internal static string DatabaseOpenedReadOnly {
            get {
                return ResourceManager.GetString("DatabaseOpenedReadOnly", resourceCulture);
            }
        }
        
        internal static string DatabaseReadOnly {
            get {
                return ResourceManager.GetString("DatabaseReadOnly", resourceCulture);
            }
        }
        
        internal static string DecimalOutOfRange {
            get {
                return ResourceManager.GetString("DecimalOutOfRange", resourceCulture);
            }
        }
        
        internal static string DetailAutoIndex {
            get {
                return ResourceManager.GetString("DetailAutoIndex", resourceCulture);
            }
        }
        
        internal static string DetailBoolean {
            get {
                return ResourceManager.GetString("DetailBoolean", resourceCulture);
            }
        }
        
        internal static string DetailCatalogColumns {
            get {
                return ResourceManager.GetString("DetailCatalogColumns", resourceCulture);
            }
        }
        
        internal static string DetailCatalogRoot {
            get {
                return ResourceManager.GetString("DetailCatalogRoot", resourceCulture);
            }
        }
        
        internal static string DetailCatalogTypes {
            get {
                return ResourceManager.GetString("DetailCatalogTypes", resourceCulture);
            }
        }
        
        internal static string DetailCellBeforeArea {
            get {
                return ResourceManager.GetString("DetailCellBeforeArea", resourceCulture);
            }
        }
        
        internal static string DetailCellOutOfPage {
            get {
                return ResourceManager.GetString("DetailCellOutOfPage", resourceCulture);
            }
        }
        
        internal static string DetailCellPointer {
            get {
                return ResourceManager.GetString("DetailCellPointer", resourceCulture);
            }
        }
        
        internal static string DetailCellSpace {
            get {
                return ResourceManager.GetString("DetailCellSpace", resourceCulture);
            }
        }
        
        internal static string DetailChainLength {
            get {
                return ResourceManager.GetString("DetailChainLength", resourceCulture);
            }
        }
        
        internal static string DetailChainTooLong {
            get {
                return ResourceManager.GetString("DetailChainTooLong", resourceCulture);
            }
        }
        
        internal static string DetailDate {
            get {
                return ResourceManager.GetString("DetailDate", resourceCulture);
            }
        }
        
        internal static string DetailDateTime {
            get {
                return ResourceManager.GetString("DetailDateTime", resourceCulture);
            }
        }
        
        internal static string DetailDecimal {
            get {
                return ResourceManager.GetString("DetailDecimal", resourceCulture);
            }
        }
        
        internal static string DetailDescriptor {
            get {
                return ResourceManager.GetString("DetailDescriptor", resourceCulture);
            }
        }
        
        internal static string DetailEmptyLeaf {
            get {
                return ResourceManager.GetString("DetailEmptyLeaf", resourceCulture);
            }
        }
        
        internal static string DetailFreeBadCount {
            get {
                return ResourceManager.GetString("DetailFreeBadCount", resourceCulture);
            }
        }
        
        internal static string DetailFreeBadPage {
            get {
                return ResourceManager.GetString("DetailFreeBadPage", resourceCulture);
            }
        }
        
        internal static string DetailFreeCount {
            get {
                return ResourceManager.GetString("DetailFreeCount", resourceCulture);
            }
        }
        
        internal static string DetailFreeCycle {
            get {
                return ResourceManager.GetString("DetailFreeCycle", resourceCulture);
            }
        }
        
        internal static string DetailFreeNotTrunk {
            get {
                return ResourceManager.GetString("DetailFreeNotTrunk", resourceCulture);
            }
        }
        
        internal static string DetailFreeRepeated {
            get {
                return ResourceManager.GetString("DetailFreeRepeated", resourceCulture);
            }
        }
        
        internal static string DetailIndexKeyShort {
            get {
                return ResourceManager.GetString("DetailIndexKeyShort", resourceCulture);
            }
        }
        
        internal static string DetailIndexOrphan {
            get {
                return ResourceManager.GetString("DetailIndexOrphan", resourceCulture);
            }
        }
        
        internal static string DetailIntegerLength {
            get {
                return ResourceManager.GetString("DetailIntegerLength", resourceCulture);
            }
        }
        
        internal static string DetailKeyAboveParent {
            get {
                return ResourceManager.GetString("DetailKeyAboveParent", resourceCulture);
            }
        }
        
        internal static string DetailKeyBelowParent {
            get {
                return ResourceManager.GetString("DetailKeyBelowParent", resourceCulture);
            }
        }
        
        internal static string DetailKeyShorterThanRowId {
            get {
                return ResourceManager.GetString("DetailKeyShorterThanRowId", resourceCulture);
            }
        }
        
        internal static string DetailKeysOutOfOrder {
            get {
                return ResourceManager.GetString("DetailKeysOutOfOrder", resourceCulture);
            }
        }
        
        internal static string DetailLeafLinks {
            get {
                return ResourceManager.GetString("DetailLeafLinks", resourceCulture);
            }
        }
        
        internal static string DetailLeafList {
            get {
                return ResourceManager.GetString("DetailLeafList", resourceCulture);
            }
        }
        
        internal static string DetailMissingDescriptors {
            get {
                return ResourceManager.GetString("DetailMissingDescriptors", resourceCulture);
            }
        }
        
        internal static string DetailNodeHeader {
            get {
                return ResourceManager.GetString("DetailNodeHeader", resourceCulture);
            }
        }
        
        internal static string DetailNoSql {
            get {
                return ResourceManager.GetString("DetailNoSql", resourceCulture);
            }
        }
        
        internal static string DetailNotCreateIndex {
            get {
                return ResourceManager.GetString("DetailNotCreateIndex", resourceCulture);
            }
        }
        
        internal static string DetailNotCreateTable {
            get {
                return ResourceManager.GetString("DetailNotCreateTable", resourceCulture);
            }
        }
        
        internal static string DetailNotCreateTrigger {
            get {
                return ResourceManager.GetString("DetailNotCreateTrigger", resourceCulture);
            }
        }
        
        internal static string DetailNotCreateView {
            get {
                return ResourceManager.GetString("DetailNotCreateView", resourceCulture);
            }
        }
        
        internal static string DetailNotOverflow {
            get {
                return ResourceManager.GetString("DetailNotOverflow", resourceCulture);
            }
        }
        
        internal static string DetailOverflowTwice {
            get {
                return ResourceManager.GetString("DetailOverflowTwice", resourceCulture);
            }
        }
        
        internal static string DetailPageTwice {
            get {
                return ResourceManager.GetString("DetailPageTwice", resourceCulture);
            }
        }
        
        internal static string DetailPageType {
            get {
                return ResourceManager.GetString("DetailPageType", resourceCulture);
            }
        }
        
        internal static string DetailRecordColumns {
            get {
                return ResourceManager.GetString("DetailRecordColumns", resourceCulture);
            }
        }
        
        internal static string DetailTriggerOrphan {
            get {
                return ResourceManager.GetString("DetailTriggerOrphan", resourceCulture);
            }
        }
        
        internal static string DetailValueTooLong {
            get {
                return ResourceManager.GetString("DetailValueTooLong", resourceCulture);
            }
        }
        
        internal static string DuplicateColumn {
            get {
                return ResourceManager.GetString("DuplicateColumn", resourceCulture);
            }
        }
        
        internal static string EncryptionUnsupportedPlatform {
            get {
                return ResourceManager.GetString("EncryptionUnsupportedPlatform", resourceCulture);
            }
        }
        
        internal static string FieldFirstFreePage {
            get {
                return ResourceManager.GetString("FieldFirstFreePage", resourceCulture);
            }
        }
        
        internal static string FieldFormatVersion {
            get {
                return ResourceManager.GetString("FieldFormatVersion", resourceCulture);
            }
        }
        
        internal static string FieldFreePages {
            get {
                return ResourceManager.GetString("FieldFreePages", resourceCulture);
            }
        }
        
        internal static string FieldKeyIterations {
            get {
                return ResourceManager.GetString("FieldKeyIterations", resourceCulture);
            }
        }
        
        internal static string FieldSchemaRoot {
            get {
                return ResourceManager.GetString("FieldSchemaRoot", resourceCulture);
            }
        }
        
        internal static string FieldTotalPages {
            get {
                return ResourceManager.GetString("FieldTotalPages", resourceCulture);
            }
        }
        
        internal static string FieldTrailerSize {
            get {
                return ResourceManager.GetString("FieldTrailerSize", resourceCulture);
            }
        }
        
        internal static string FileTooSmall {
            get {
                return ResourceManager.GetString("FileTooSmall", resourceCulture);
            }
        }
        
        internal static string FileTruncated {
            get {
                return ResourceManager.GetString("FileTruncated", resourceCulture);
            }
        }
        
        internal static string ForeignKeyNoParentKey {
            get {
                return ResourceManager.GetString("ForeignKeyNoParentKey", resourceCulture);
            }
        }
        
        internal static string ForeignKeyParentMissing {
            get {
                return ResourceManager.GetString("ForeignKeyParentMissing", resourceCulture);
            }
        }
        
        internal static string ForeignKeyRestrict {
            get {
                return ResourceManager.GetString("ForeignKeyRestrict", resourceCulture);
            }
        }
        
        internal static string ForeignKeyViolation {
            get {
                return ResourceManager.GetString("ForeignKeyViolation", resourceCulture);
            }
        }
        
        internal static string FreeListCorrupt {
            get {
                return ResourceManager.GetString("FreeListCorrupt", resourceCulture);
            }
        }
        
        internal static string HeaderChecksumMismatch {
            get {
                return ResourceManager.GetString("HeaderChecksumMismatch", resourceCulture);
            }
        }
        
        internal static string IndexEntryWithoutRow {
            get {
                return ResourceManager.GetString("IndexEntryWithoutRow", resourceCulture);
            }
        }
        
        internal static string IndexWithoutColumns {
            get {
                return ResourceManager.GetString("IndexWithoutColumns", resourceCulture);
            }
        }
        
        internal static string IntegerNotExactAsReal {
            get {
                return ResourceManager.GetString("IntegerNotExactAsReal", resourceCulture);
            }
        }
        
        internal static string IntegrityIndexCount {
            get {
                return ResourceManager.GetString("IntegrityIndexCount", resourceCulture);
            }
        }
        
        internal static string IntegrityIndexMissing {
            get {
                return ResourceManager.GetString("IntegrityIndexMissing", resourceCulture);
            }
        }
        
        internal static string IntegrityRowsUnreadable {
            get {
                return ResourceManager.GetString("IntegrityRowsUnreadable", resourceCulture);
            }
        }
        
        internal static string IntegrityTree {
            get {
                return ResourceManager.GetString("IntegrityTree", resourceCulture);
            }
        }
        
        internal static string InvalidDecimalDefinition {
            get {
                return ResourceManager.GetString("InvalidDecimalDefinition", resourceCulture);
            }
        }
        
        internal static string InvalidHeaderField {
            get {
                return ResourceManager.GetString("InvalidHeaderField", resourceCulture);
            }
        }
        
        internal static string InvalidKeyEncoding {
            get {
                return ResourceManager.GetString("InvalidKeyEncoding", resourceCulture);
            }
        }
        
        internal static string InvalidPageSize {
            get {
                return ResourceManager.GetString("InvalidPageSize", resourceCulture);
            }
        }
        
        internal static string InvalidVarcharDefinition {
            get {
                return ResourceManager.GetString("InvalidVarcharDefinition", resourceCulture);
            }
        }
        
        internal static string InvalidVarint {
            get {
                return ResourceManager.GetString("InvalidVarint", resourceCulture);
            }
        }
        
        internal static string KeyTooLarge {
            get {
                return ResourceManager.GetString("KeyTooLarge", resourceCulture);
            }
        }
        
        internal static string NoCurrentRow {
            get {
                return ResourceManager.GetString("NoCurrentRow", resourceCulture);
            }
        }
        
        internal static string NotAnDravonixDatabase {
            get {
                return ResourceManager.GetString("NotAnDravonixDatabase", resourceCulture);
            }
        }
        
        internal static string NotNullViolation {
            get {
                return ResourceManager.GetString("NotNullViolation", resourceCulture);
            }
        }
        
        internal static string ObjectAlreadyExists {
            get {
                return ResourceManager.GetString("ObjectAlreadyExists", resourceCulture);
            }
        }
        
        internal static string ObjectNotFound {
            get {
                return ResourceManager.GetString("ObjectNotFound", resourceCulture);
            }
        }
        
        internal static string OverflowCorrupt {
            get {
                return ResourceManager.GetString("OverflowCorrupt", resourceCulture);
            }
        }
        
        internal static string PageAuthenticationFailed {
            get {
                return ResourceManager.GetString("PageAuthenticationFailed", resourceCulture);
            }
        }
        
        internal static string PageChecksumMismatch {
            get {
                return ResourceManager.GetString("PageChecksumMismatch", resourceCulture);
            }
        }
        
        internal static string PageOutOfRange {
            get {
                return ResourceManager.GetString("PageOutOfRange", resourceCulture);
            }
        }
        
        internal static string ParameterNameRequired {
            get {
                return ResourceManager.GetString("ParameterNameRequired", resourceCulture);
            }
        }
        
        internal static string ParameterNotFound {
            get {
                return ResourceManager.GetString("ParameterNotFound", resourceCulture);
            }
        }
        
        internal static string ParameterTypeUnsupported {
            get {
                return ResourceManager.GetString("ParameterTypeUnsupported", resourceCulture);
            }
        }
        
        internal static string ParameterValueUnsupported {
            get {
                return ResourceManager.GetString("ParameterValueUnsupported", resourceCulture);
            }
        }
        
        internal static string PasswordRequired {
            get {
                return ResourceManager.GetString("PasswordRequired", resourceCulture);
            }
        }
        
        internal static string PrimaryKeyViolation {
            get {
                return ResourceManager.GetString("PrimaryKeyViolation", resourceCulture);
            }
        }
        
        internal static string ReadBeyondEnd {
            get {
                return ResourceManager.GetString("ReadBeyondEnd", resourceCulture);
            }
        }
        
        internal static string ReaderClosed {
            get {
                return ResourceManager.GetString("ReaderClosed", resourceCulture);
            }
        }
        
        internal static string ReaderColumnNotFound {
            get {
                return ResourceManager.GetString("ReaderColumnNotFound", resourceCulture);
            }
        }
        
        internal static string ReaderInvalidCast {
            get {
                return ResourceManager.GetString("ReaderInvalidCast", resourceCulture);
            }
        }
        
        internal static string ReaderNullValue {
            get {
                return ResourceManager.GetString("ReaderNullValue", resourceCulture);
            }
        }
        
        internal static string ReaderOrdinalOutOfRange {
            get {
                return ResourceManager.GetString("ReaderOrdinalOutOfRange", resourceCulture);
            }
        }
        
        internal static string RecordCorrupt {
            get {
                return ResourceManager.GetString("RecordCorrupt", resourceCulture);
            }
        }
        
        internal static string RekeyInsideSavepoint {
            get {
                return ResourceManager.GetString("RekeyInsideSavepoint", resourceCulture);
            }
        }
        
        internal static string RekeyRequiresEncryptedFormat {
            get {
                return ResourceManager.GetString("RekeyRequiresEncryptedFormat", resourceCulture);
            }
        }
        
        internal static string ReservedName {
            get {
                return ResourceManager.GetString("ReservedName", resourceCulture);
            }
        }
        
        internal static string ResultStillOpen {
            get {
                return ResourceManager.GetString("ResultStillOpen", resourceCulture);
            }
        }
        
        internal static string RowIdExhausted {
            get {
                return ResourceManager.GetString("RowIdExhausted", resourceCulture);
            }
        }
        
        internal static string RowTooLarge {
            get {
                return ResourceManager.GetString("RowTooLarge", resourceCulture);
            }
        }
        
        internal static string SavepointNotFound {
            get {
                return ResourceManager.GetString("SavepointNotFound", resourceCulture);
            }
        }
        
        internal static string SchemaCollectionUnknown {
            get {
                return ResourceManager.GetString("SchemaCollectionUnknown", resourceCulture);
            }
        }
        
        internal static string SchemaCorrupt {
            get {
                return ResourceManager.GetString("SchemaCorrupt", resourceCulture);
            }
        }
        
        internal static string SqlAggregateInWhere {
            get {
                return ResourceManager.GetString("SqlAggregateInWhere", resourceCulture);
            }
        }
        
        internal static string SqlAggregateNested {
            get {
                return ResourceManager.GetString("SqlAggregateNested", resourceCulture);
            }
        }
        
        internal static string SqlAliasInUse {
            get {
                return ResourceManager.GetString("SqlAliasInUse", resourceCulture);
            }
        }
        
        internal static string SqlArgumentCount {
            get {
                return ResourceManager.GetString("SqlArgumentCount", resourceCulture);
            }
        }
        
        internal static string SqlArgumentCountRange {
            get {
                return ResourceManager.GetString("SqlArgumentCountRange", resourceCulture);
            }
        }
        
        internal static string SqlArgumentType {
            get {
                return ResourceManager.GetString("SqlArgumentType", resourceCulture);
            }
        }
        
        internal static string SqlAttachFileText {
            get {
                return ResourceManager.GetString("SqlAttachFileText", resourceCulture);
            }
        }
        
        internal static string SqlAttachInTransaction {
            get {
                return ResourceManager.GetString("SqlAttachInTransaction", resourceCulture);
            }
        }
        
        internal static string SqlAutoincrementNotRowId {
            get {
                return ResourceManager.GetString("SqlAutoincrementNotRowId", resourceCulture);
            }
        }
        
        internal static string SqlBooleanExpected {
            get {
                return ResourceManager.GetString("SqlBooleanExpected", resourceCulture);
            }
        }
        
        internal static string SqlCannotCompare {
            get {
                return ResourceManager.GetString("SqlCannotCompare", resourceCulture);
            }
        }
        
        internal static string SqlCastFailed {
            get {
                return ResourceManager.GetString("SqlCastFailed", resourceCulture);
            }
        }
        
        internal static string SqlCastInvalid {
            get {
                return ResourceManager.GetString("SqlCastInvalid", resourceCulture);
            }
        }
        
        internal static string SqlCheckpointInTransaction {
            get {
                return ResourceManager.GetString("SqlCheckpointInTransaction", resourceCulture);
            }
        }
        
        internal static string SqlCollateExpressionNotText {
            get {
                return ResourceManager.GetString("SqlCollateExpressionNotText", resourceCulture);
            }
        }
        
        internal static string SqlCollateNotText {
            get {
                return ResourceManager.GetString("SqlCollateNotText", resourceCulture);
            }
        }
        
        internal static string SqlColumnAmbiguous {
            get {
                return ResourceManager.GetString("SqlColumnAmbiguous", resourceCulture);
            }
        }
        
        internal static string SqlColumnInConstraint {
            get {
                return ResourceManager.GetString("SqlColumnInConstraint", resourceCulture);
            }
        }
        
        internal static string SqlColumnInIndex {
            get {
                return ResourceManager.GetString("SqlColumnInIndex", resourceCulture);
            }
        }
        
        internal static string SqlColumnNotFound {
            get {
                return ResourceManager.GetString("SqlColumnNotFound", resourceCulture);
            }
        }
        
        internal static string SqlColumnNotInTable {
            get {
                return ResourceManager.GetString("SqlColumnNotInTable", resourceCulture);
            }
        }
        
        internal static string SqlColumnUsedBy {
            get {
                return ResourceManager.GetString("SqlColumnUsedBy", resourceCulture);
            }
        }
        
        internal static string SqlCompoundColumns {
            get {
                return ResourceManager.GetString("SqlCompoundColumns", resourceCulture);
            }
        }
        
        internal static string SqlConflictingClause {
            get {
                return ResourceManager.GetString("SqlConflictingClause", resourceCulture);
            }
        }
        
        internal static string SqlConstraintNotFound {
            get {
                return ResourceManager.GetString("SqlConstraintNotFound", resourceCulture);
            }
        }
        
        internal static string SqlCteColumnCount {
            get {
                return ResourceManager.GetString("SqlCteColumnCount", resourceCulture);
            }
        }
        
        internal static string SqlCteDuplicate {
            get {
                return ResourceManager.GetString("SqlCteDuplicate", resourceCulture);
            }
        }
        
        internal static string SqlCteRecursiveAggregate {
            get {
                return ResourceManager.GetString("SqlCteRecursiveAggregate", resourceCulture);
            }
        }
        
        internal static string SqlCteRecursiveAnchor {
            get {
                return ResourceManager.GetString("SqlCteRecursiveAnchor", resourceCulture);
            }
        }
        
        internal static string SqlCteRecursiveShape {
            get {
                return ResourceManager.GetString("SqlCteRecursiveShape", resourceCulture);
            }
        }
        
        internal static string SqlCteRecursiveSubquery {
            get {
                return ResourceManager.GetString("SqlCteRecursiveSubquery", resourceCulture);
            }
        }
        
        internal static string SqlCteRecursiveType {
            get {
                return ResourceManager.GetString("SqlCteRecursiveType", resourceCulture);
            }
        }
        
        internal static string SqlDatePartNeedsTime {
            get {
                return ResourceManager.GetString("SqlDatePartNeedsTime", resourceCulture);
            }
        }
        
        internal static string SqlDatePartUnknown {
            get {
                return ResourceManager.GetString("SqlDatePartUnknown", resourceCulture);
            }
        }
        
        internal static string SqlDecimalOverflow {
            get {
                return ResourceManager.GetString("SqlDecimalOverflow", resourceCulture);
            }
        }
        
        internal static string SqlDetachMain {
            get {
                return ResourceManager.GetString("SqlDetachMain", resourceCulture);
            }
        }
        
        internal static string SqlDivisionByZero {
            get {
                return ResourceManager.GetString("SqlDivisionByZero", resourceCulture);
            }
        }
        
        internal static string SqlDropAutomaticIndex {
            get {
                return ResourceManager.GetString("SqlDropAutomaticIndex", resourceCulture);
            }
        }
        
        internal static string SqlDropLastColumn {
            get {
                return ResourceManager.GetString("SqlDropLastColumn", resourceCulture);
            }
        }
        
        internal static string SqlDropUsedBy {
            get {
                return ResourceManager.GetString("SqlDropUsedBy", resourceCulture);
            }
        }
        
        internal static string SqlDuplicateAssignment {
            get {
                return ResourceManager.GetString("SqlDuplicateAssignment", resourceCulture);
            }
        }
        
        internal static string SqlDuplicateClause {
            get {
                return ResourceManager.GetString("SqlDuplicateClause", resourceCulture);
            }
        }
        
        internal static string SqlDuplicateColumn {
            get {
                return ResourceManager.GetString("SqlDuplicateColumn", resourceCulture);
            }
        }
        
        internal static string SqlDuplicateConstraintName {
            get {
                return ResourceManager.GetString("SqlDuplicateConstraintName", resourceCulture);
            }
        }
        
        internal static string SqlDuplicateSourceName {
            get {
                return ResourceManager.GetString("SqlDuplicateSourceName", resourceCulture);
            }
        }
        
        internal static string SqlEmptyIdentifier {
            get {
                return ResourceManager.GetString("SqlEmptyIdentifier", resourceCulture);
            }
        }
        
        internal static string SqlEmptyStatement {
            get {
                return ResourceManager.GetString("SqlEmptyStatement", resourceCulture);
            }
        }
        
        internal static string SqlErrorAt {
            get {
                return ResourceManager.GetString("SqlErrorAt", resourceCulture);
            }
        }
        
        internal static string SqlExpected {
            get {
                return ResourceManager.GetString("SqlExpected", resourceCulture);
            }
        }
        
        internal static string SqlExpectedBoolean {
            get {
                return ResourceManager.GetString("SqlExpectedBoolean", resourceCulture);
            }
        }
        
        internal static string SqlExpectedDate {
            get {
                return ResourceManager.GetString("SqlExpectedDate", resourceCulture);
            }
        }
        
        internal static string SqlExpectedInteger {
            get {
                return ResourceManager.GetString("SqlExpectedInteger", resourceCulture);
            }
        }
        
        internal static string SqlExpectedNumber {
            get {
                return ResourceManager.GetString("SqlExpectedNumber", resourceCulture);
            }
        }
        
        internal static string SqlExpectedText {
            get {
                return ResourceManager.GetString("SqlExpectedText", resourceCulture);
            }
        }
        
        internal static string SqlExpectedTextOrBlob {
            get {
                return ResourceManager.GetString("SqlExpectedTextOrBlob", resourceCulture);
            }
        }
        
        internal static string SqlExpressionTooDeep {
            get {
                return ResourceManager.GetString("SqlExpressionTooDeep", resourceCulture);
            }
        }
        
        internal static string SqlFeatureCreateTableAs {
            get {
                return ResourceManager.GetString("SqlFeatureCreateTableAs", resourceCulture);
            }
        }
        
        internal static string SqlFeatureNamedWindow {
            get {
                return ResourceManager.GetString("SqlFeatureNamedWindow", resourceCulture);
            }
        }
        
        internal static string SqlFeatureParenthesizedJoin {
            get {
                return ResourceManager.GetString("SqlFeatureParenthesizedJoin", resourceCulture);
            }
        }
        
        internal static string SqlFeaturePartialIndex {
            get {
                return ResourceManager.GetString("SqlFeaturePartialIndex", resourceCulture);
            }
        }
        
        internal static string SqlFeatureRangeOffset {
            get {
                return ResourceManager.GetString("SqlFeatureRangeOffset", resourceCulture);
            }
        }
        
        internal static string SqlFeatureRecursiveOrderBy {
            get {
                return ResourceManager.GetString("SqlFeatureRecursiveOrderBy", resourceCulture);
            }
        }
        
        internal static string SqlFeatureRecursiveWith {
            get {
                return ResourceManager.GetString("SqlFeatureRecursiveWith", resourceCulture);
            }
        }
        
        internal static string SqlFeatureWindow {
            get {
                return ResourceManager.GetString("SqlFeatureWindow", resourceCulture);
            }
        }
        
        internal static string SqlFeatureWindowDistinct {
            get {
                return ResourceManager.GetString("SqlFeatureWindowDistinct", resourceCulture);
            }
        }
        
        internal static string SqlForeignKeyColumnCount {
            get {
                return ResourceManager.GetString("SqlForeignKeyColumnCount", resourceCulture);
            }
        }
        
        internal static string SqlFtsBadQuery {
            get {
                return ResourceManager.GetString("SqlFtsBadQuery", resourceCulture);
            }
        }
        
        internal static string SqlGeneratedAssigned {
            get {
                return ResourceManager.GetString("SqlGeneratedAssigned", resourceCulture);
            }
        }
        
        internal static string SqlGeneratedNeedsType {
            get {
                return ResourceManager.GetString("SqlGeneratedNeedsType", resourceCulture);
            }
        }
        
        internal static string SqlGeneratedPrimaryKey {
            get {
                return ResourceManager.GetString("SqlGeneratedPrimaryKey", resourceCulture);
            }
        }
        
        internal static string SqlGeneratedUsesGenerated {
            get {
                return ResourceManager.GetString("SqlGeneratedUsesGenerated", resourceCulture);
            }
        }
        
        internal static string SqlGroupByOutOfRange {
            get {
                return ResourceManager.GetString("SqlGroupByOutOfRange", resourceCulture);
            }
        }
        
        internal static string SqlIncompatibleTypes {
            get {
                return ResourceManager.GetString("SqlIncompatibleTypes", resourceCulture);
            }
        }
        
        internal static string SqlIndexExpressionInvalid {
            get {
                return ResourceManager.GetString("SqlIndexExpressionInvalid", resourceCulture);
            }
        }
        
        internal static string SqlIndexNotFound {
            get {
                return ResourceManager.GetString("SqlIndexNotFound", resourceCulture);
            }
        }
        
        internal static string SqlInsertValueCount {
            get {
                return ResourceManager.GetString("SqlInsertValueCount", resourceCulture);
            }
        }
        
        internal static string SqlIntegerOverflow {
            get {
                return ResourceManager.GetString("SqlIntegerOverflow", resourceCulture);
            }
        }
        
        internal static string SqlInvalidBlob {
            get {
                return ResourceManager.GetString("SqlInvalidBlob", resourceCulture);
            }
        }
        
        internal static string SqlInvalidNumber {
            get {
                return ResourceManager.GetString("SqlInvalidNumber", resourceCulture);
            }
        }
        
        internal static string SqlInvalidParameter {
            get {
                return ResourceManager.GetString("SqlInvalidParameter", resourceCulture);
            }
        }
        
        internal static string SqlInvalidTypeParameters {
            get {
                return ResourceManager.GetString("SqlInvalidTypeParameters", resourceCulture);
            }
        }
        
        internal static string SqlJsonBadPath {
            get {
                return ResourceManager.GetString("SqlJsonBadPath", resourceCulture);
            }
        }
        
        internal static string SqlJsonEditPairs {
            get {
                return ResourceManager.GetString("SqlJsonEditPairs", resourceCulture);
            }
        }
        
        internal static string SqlJsonMalformed {
            get {
                return ResourceManager.GetString("SqlJsonMalformed", resourceCulture);
            }
        }
        
        internal static string SqlJsonNullKey {
            get {
                return ResourceManager.GetString("SqlJsonNullKey", resourceCulture);
            }
        }
        
        internal static string SqlJsonObjectPairs {
            get {
                return ResourceManager.GetString("SqlJsonObjectPairs", resourceCulture);
            }
        }
        
        internal static string SqlLikeEscape {
            get {
                return ResourceManager.GetString("SqlLikeEscape", resourceCulture);
            }
        }
        
        internal static string SqlLimitType {
            get {
                return ResourceManager.GetString("SqlLimitType", resourceCulture);
            }
        }
        
        internal static string SqlMissingParameter {
            get {
                return ResourceManager.GetString("SqlMissingParameter", resourceCulture);
            }
        }
        
        internal static string SqlMultiplePrimaryKeys {
            get {
                return ResourceManager.GetString("SqlMultiplePrimaryKeys", resourceCulture);
            }
        }
        
        internal static string SqlMultipleStatements {
            get {
                return ResourceManager.GetString("SqlMultipleStatements", resourceCulture);
            }
        }
        
        internal static string SqlNotAllowedIn {
            get {
                return ResourceManager.GetString("SqlNotAllowedIn", resourceCulture);
            }
        }
        
        internal static string SqlNotGrouped {
            get {
                return ResourceManager.GetString("SqlNotGrouped", resourceCulture);
            }
        }
        
        internal static string SqlNoTransaction {
            get {
                return ResourceManager.GetString("SqlNoTransaction", resourceCulture);
            }
        }
        
        internal static string SqlNotSupported {
            get {
                return ResourceManager.GetString("SqlNotSupported", resourceCulture);
            }
        }
        
        internal static string SqlOperatorType {
            get {
                return ResourceManager.GetString("SqlOperatorType", resourceCulture);
            }
        }
        
        internal static string SqlOperatorTypes {
            get {
                return ResourceManager.GetString("SqlOperatorTypes", resourceCulture);
            }
        }
        
        internal static string SqlOrderByCompound {
            get {
                return ResourceManager.GetString("SqlOrderByCompound", resourceCulture);
            }
        }
        
        internal static string SqlOrderByDistinct {
            get {
                return ResourceManager.GetString("SqlOrderByDistinct", resourceCulture);
            }
        }
        
        internal static string SqlOrderByOutOfRange {
            get {
                return ResourceManager.GetString("SqlOrderByOutOfRange", resourceCulture);
            }
        }
        
        internal static string SqlPositionalParameter {
            get {
                return ResourceManager.GetString("SqlPositionalParameter", resourceCulture);
            }
        }
        
        internal static string SqlPragmaBadValue {
            get {
                return ResourceManager.GetString("SqlPragmaBadValue", resourceCulture);
            }
        }
        
        internal static string SqlPragmaNeedsArgument {
            get {
                return ResourceManager.GetString("SqlPragmaNeedsArgument", resourceCulture);
            }
        }
        
        internal static string SqlPragmaReadOnly {
            get {
                return ResourceManager.GetString("SqlPragmaReadOnly", resourceCulture);
            }
        }
        
        internal static string SqlRaiseOutsideTrigger {
            get {
                return ResourceManager.GetString("SqlRaiseOutsideTrigger", resourceCulture);
            }
        }
        
        internal static string SqlRegexFlags {
            get {
                return ResourceManager.GetString("SqlRegexFlags", resourceCulture);
            }
        }
        
        internal static string SqlRegexInvalid {
            get {
                return ResourceManager.GetString("SqlRegexInvalid", resourceCulture);
            }
        }
        
        internal static string SqlRegexTimeout {
            get {
                return ResourceManager.GetString("SqlRegexTimeout", resourceCulture);
            }
        }
        
        internal static string SqlReindexUnknown {
            get {
                return ResourceManager.GetString("SqlReindexUnknown", resourceCulture);
            }
        }
        
        internal static string SqlRekeyInTransaction {
            get {
                return ResourceManager.GetString("SqlRekeyInTransaction", resourceCulture);
            }
        }
        
        internal static string SqlRenameReferenced {
            get {
                return ResourceManager.GetString("SqlRenameReferenced", resourceCulture);
            }
        }
        
        internal static string SqlRenameUsedBy {
            get {
                return ResourceManager.GetString("SqlRenameUsedBy", resourceCulture);
            }
        }
        
        internal static string SqlResultTooLong {
            get {
                return ResourceManager.GetString("SqlResultTooLong", resourceCulture);
            }
        }
        
        internal static string SqlStarUnknownTable {
            get {
                return ResourceManager.GetString("SqlStarUnknownTable", resourceCulture);
            }
        }
        
        internal static string SqlStarWithoutFrom {
            get {
                return ResourceManager.GetString("SqlStarWithoutFrom", resourceCulture);
            }
        }
        
        internal static string SqlStatementNotSupported {
            get {
                return ResourceManager.GetString("SqlStatementNotSupported", resourceCulture);
            }
        }
        
        internal static string SqlStatementTooLong {
            get {
                return ResourceManager.GetString("SqlStatementTooLong", resourceCulture);
            }
        }
        
        internal static string SqlStrftimeFormat {
            get {
                return ResourceManager.GetString("SqlStrftimeFormat", resourceCulture);
            }
        }
        
        internal static string SqlSubqueryColumns {
            get {
                return ResourceManager.GetString("SqlSubqueryColumns", resourceCulture);
            }
        }
        
        internal static string SqlSubqueryTooManyRows {
            get {
                return ResourceManager.GetString("SqlSubqueryTooManyRows", resourceCulture);
            }
        }
        
        internal static string SqlSystemTableWrite {
            get {
                return ResourceManager.GetString("SqlSystemTableWrite", resourceCulture);
            }
        }
        
        internal static string SqlTableNotFound {
            get {
                return ResourceManager.GetString("SqlTableNotFound", resourceCulture);
            }
        }
        
        internal static string SqlTempInOtherSchema {
            get {
                return ResourceManager.GetString("SqlTempInOtherSchema", resourceCulture);
            }
        }
        
        internal static string SqlTokenBlob {
            get {
                return ResourceManager.GetString("SqlTokenBlob", resourceCulture);
            }
        }
        
        internal static string SqlTokenEnd {
            get {
                return ResourceManager.GetString("SqlTokenEnd", resourceCulture);
            }
        }
        
        internal static string SqlTokenNumber {
            get {
                return ResourceManager.GetString("SqlTokenNumber", resourceCulture);
            }
        }
        
        internal static string SqlTokenParameter {
            get {
                return ResourceManager.GetString("SqlTokenParameter", resourceCulture);
            }
        }
        
        internal static string SqlTokenQuotedName {
            get {
                return ResourceManager.GetString("SqlTokenQuotedName", resourceCulture);
            }
        }
        
        internal static string SqlTokenText {
            get {
                return ResourceManager.GetString("SqlTokenText", resourceCulture);
            }
        }
        
        internal static string SqlTooManyAttached {
            get {
                return ResourceManager.GetString("SqlTooManyAttached", resourceCulture);
            }
        }
        
        internal static string SqlTooManyColumns {
            get {
                return ResourceManager.GetString("SqlTooManyColumns", resourceCulture);
            }
        }
        
        internal static string SqlTooManyIndexColumns {
            get {
                return ResourceManager.GetString("SqlTooManyIndexColumns", resourceCulture);
            }
        }
        
        internal static string SqlTransactionActive {
            get {
                return ResourceManager.GetString("SqlTransactionActive", resourceCulture);
            }
        }
        
        internal static string SqlTriggerEmpty {
            get {
                return ResourceManager.GetString("SqlTriggerEmpty", resourceCulture);
            }
        }
        
        internal static string SqlTriggerNotFound {
            get {
                return ResourceManager.GetString("SqlTriggerNotFound", resourceCulture);
            }
        }
        
        internal static string SqlTriggerParameters {
            get {
                return ResourceManager.GetString("SqlTriggerParameters", resourceCulture);
            }
        }
        
        internal static string SqlTriggerRowMissing {
            get {
                return ResourceManager.GetString("SqlTriggerRowMissing", resourceCulture);
            }
        }
        
        internal static string SqlTriggerStatement {
            get {
                return ResourceManager.GetString("SqlTriggerStatement", resourceCulture);
            }
        }
        
        internal static string SqlUnexpectedCharacter {
            get {
                return ResourceManager.GetString("SqlUnexpectedCharacter", resourceCulture);
            }
        }
        
        internal static string SqlUnexpectedEnd {
            get {
                return ResourceManager.GetString("SqlUnexpectedEnd", resourceCulture);
            }
        }
        
        internal static string SqlUnknownCollation {
            get {
                return ResourceManager.GetString("SqlUnknownCollation", resourceCulture);
            }
        }
        
        internal static string SqlUnknownFunction {
            get {
                return ResourceManager.GetString("SqlUnknownFunction", resourceCulture);
            }
        }
        
        internal static string SqlUnknownPragma {
            get {
                return ResourceManager.GetString("SqlUnknownPragma", resourceCulture);
            }
        }
        
        internal static string SqlUnknownSchema {
            get {
                return ResourceManager.GetString("SqlUnknownSchema", resourceCulture);
            }
        }
        
        internal static string SqlUnknownType {
            get {
                return ResourceManager.GetString("SqlUnknownType", resourceCulture);
            }
        }
        
        internal static string SqlUnterminatedComment {
            get {
                return ResourceManager.GetString("SqlUnterminatedComment", resourceCulture);
            }
        }
        
        internal static string SqlUnterminatedIdentifier {
            get {
                return ResourceManager.GetString("SqlUnterminatedIdentifier", resourceCulture);
            }
        }
        
        internal static string SqlUnterminatedString {
            get {
                return ResourceManager.GetString("SqlUnterminatedString", resourceCulture);
            }
        }
        
        internal static string SqlUpsertNeedsTarget {
            get {
                return ResourceManager.GetString("SqlUpsertNeedsTarget", resourceCulture);
            }
        }
        
        internal static string SqlUpsertTarget {
            get {
                return ResourceManager.GetString("SqlUpsertTarget", resourceCulture);
            }
        }
        
        internal static string SqlVacuumInTransaction {
            get {
                return ResourceManager.GetString("SqlVacuumInTransaction", resourceCulture);
            }
        }
        
        internal static string SqlViewColumnCount {
            get {
                return ResourceManager.GetString("SqlViewColumnCount", resourceCulture);
            }
        }
        
        internal static string SqlViewInvalid {
            get {
                return ResourceManager.GetString("SqlViewInvalid", resourceCulture);
            }
        }
        
        internal static string SqlViewNotFound {
            get {
                return ResourceManager.GetString("SqlViewNotFound", resourceCulture);
            }
        }
        
        internal static string SqlViewParameters {
            get {
                return ResourceManager.GetString("SqlViewParameters", resourceCulture);
            }
        }
        
        internal static string SqlViewReadOnly {
            get {
                return ResourceManager.GetString("SqlViewReadOnly", resourceCulture);
            }
        }
        
        internal static string SqlViewTooDeep {
            get {
                return ResourceManager.GetString("SqlViewTooDeep", resourceCulture);
            }
        }
        
        internal static string SqlVirtualNotIndexable {
            get {
                return ResourceManager.GetString("SqlVirtualNotIndexable", resourceCulture);
            }
        }
        
        internal static string SqlWhatAggregate {
            get {
                return ResourceManager.GetString("SqlWhatAggregate", resourceCulture);
            }
        }
        
        internal static string SqlWhatAlias {
            get {
                return ResourceManager.GetString("SqlWhatAlias", resourceCulture);
            }
        }
        
        internal static string SqlWhatAlterAction {
            get {
                return ResourceManager.GetString("SqlWhatAlterAction", resourceCulture);
            }
        }
        
        internal static string SqlWhatAlterColumnAction {
            get {
                return ResourceManager.GetString("SqlWhatAlterColumnAction", resourceCulture);
            }
        }
        
        internal static string SqlWhatColumn {
            get {
                return ResourceManager.GetString("SqlWhatColumn", resourceCulture);
            }
        }
        
        internal static string SqlWhatColumnReference {
            get {
                return ResourceManager.GetString("SqlWhatColumnReference", resourceCulture);
            }
        }
        
        internal static string SqlWhatConstraint {
            get {
                return ResourceManager.GetString("SqlWhatConstraint", resourceCulture);
            }
        }
        
        internal static string SqlWhatCreate {
            get {
                return ResourceManager.GetString("SqlWhatCreate", resourceCulture);
            }
        }
        
        internal static string SqlWhatEndOfStatement {
            get {
                return ResourceManager.GetString("SqlWhatEndOfStatement", resourceCulture);
            }
        }
        
        internal static string SqlWhatExpression {
            get {
                return ResourceManager.GetString("SqlWhatExpression", resourceCulture);
            }
        }
        
        internal static string SqlWhatIndex {
            get {
                return ResourceManager.GetString("SqlWhatIndex", resourceCulture);
            }
        }
        
        internal static string SqlWhatInsertSource {
            get {
                return ResourceManager.GetString("SqlWhatInsertSource", resourceCulture);
            }
        }
        
        internal static string SqlWhatInteger {
            get {
                return ResourceManager.GetString("SqlWhatInteger", resourceCulture);
            }
        }
        
        internal static string SqlWhatName {
            get {
                return ResourceManager.GetString("SqlWhatName", resourceCulture);
            }
        }
        
        internal static string SqlWhatParameter {
            get {
                return ResourceManager.GetString("SqlWhatParameter", resourceCulture);
            }
        }
        
        internal static string SqlWhatReferentialAction {
            get {
                return ResourceManager.GetString("SqlWhatReferentialAction", resourceCulture);
            }
        }
        
        internal static string SqlWhatSavepoint {
            get {
                return ResourceManager.GetString("SqlWhatSavepoint", resourceCulture);
            }
        }
        
        internal static string SqlWhatStatement {
            get {
                return ResourceManager.GetString("SqlWhatStatement", resourceCulture);
            }
        }
        
        internal static string SqlWhatSubquery {
            get {
                return ResourceManager.GetString("SqlWhatSubquery", resourceCulture);
            }
        }
        
        internal static string SqlWhatTable {
            get {
                return ResourceManager.GetString("SqlWhatTable", resourceCulture);
            }
        }
        
        internal static string SqlWhatTrigger {
            get {
                return ResourceManager.GetString("SqlWhatTrigger", resourceCulture);
            }
        }
        
        internal static string SqlWhatType {
            get {
                return ResourceManager.GetString("SqlWhatType", resourceCulture);
            }
        }
        
        internal static string SqlWhatUpsertAction {
            get {
                return ResourceManager.GetString("SqlWhatUpsertAction", resourceCulture);
            }
        }
        
        internal static string SqlWhatValue {
            get {
                return ResourceManager.GetString("SqlWhatValue", resourceCulture);
            }
        }
        
        internal static string SqlWhatView {
            get {
                return ResourceManager.GetString("SqlWhatView", resourceCulture);
            }
        }
        
        internal static string SqlWhereCheck {
            get {
                return ResourceManager.GetString("SqlWhereCheck", resourceCulture);
            }
        }
        
        internal static string SqlWhereDefault {
            get {
                return ResourceManager.GetString("SqlWhereDefault", resourceCulture);
            }
        }
        
        internal static string SqlWhereGenerated {
            get {
                return ResourceManager.GetString("SqlWhereGenerated", resourceCulture);
            }
        }
        
        internal static string SqlWindowFrameInvalid {
            get {
                return ResourceManager.GetString("SqlWindowFrameInvalid", resourceCulture);
            }
        }
        
        internal static string SqlWindowFrameOffset {
            get {
                return ResourceManager.GetString("SqlWindowFrameOffset", resourceCulture);
            }
        }
        
        internal static string SqlWindowIntegerArgument {
            get {
                return ResourceManager.GetString("SqlWindowIntegerArgument", resourceCulture);
            }
        }
        
        internal static string SqlWindowNeedsOver {
            get {
                return ResourceManager.GetString("SqlWindowNeedsOver", resourceCulture);
            }
        }
        
        internal static string SqlWindowNested {
            get {
                return ResourceManager.GetString("SqlWindowNested", resourceCulture);
            }
        }
        
        internal static string SqlWindowNotAllowed {
            get {
                return ResourceManager.GetString("SqlWindowNotAllowed", resourceCulture);
            }
        }
        
        internal static string SqlWindowUnknown {
            get {
                return ResourceManager.GetString("SqlWindowUnknown", resourceCulture);
            }
        }
        
        internal static string StorageNotEmpty {
            get {
                return ResourceManager.GetString("StorageNotEmpty", resourceCulture);
            }
        }
        
        internal static string TableNotFound {
            get {
                return ResourceManager.GetString("TableNotFound", resourceCulture);
            }
        }
        
        internal static string TableWithoutColumns {
            get {
                return ResourceManager.GetString("TableWithoutColumns", resourceCulture);
            }
        }
        
        internal static string TextTooLong {
            get {
                return ResourceManager.GetString("TextTooLong", resourceCulture);
            }
        }
        
        internal static string TransactionAlreadyActive {
            get {
                return ResourceManager.GetString("TransactionAlreadyActive", resourceCulture);
            }
        }
        
        internal static string TransactionCompleted {
            get {
                return ResourceManager.GetString("TransactionCompleted", resourceCulture);
            }
        }
        
        internal static string TransactionFinished {
            get {
                return ResourceManager.GetString("TransactionFinished", resourceCulture);
            }
        }
        
        internal static string TransactionIsolationUnsupported {
            get {
                return ResourceManager.GetString("TransactionIsolationUnsupported", resourceCulture);
            }
        }
        
        internal static string TransactionReadOnly {
            get {
                return ResourceManager.GetString("TransactionReadOnly", resourceCulture);
            }
        }
        
        internal static string TriggerTooDeep {
            get {
                return ResourceManager.GetString("TriggerTooDeep", resourceCulture);
            }
        }
        
        internal static string TypeMismatch {
            get {
                return ResourceManager.GetString("TypeMismatch", resourceCulture);
            }
        }
        
        internal static string UniqueIndexDuplicates {
            get {
                return ResourceManager.GetString("UniqueIndexDuplicates", resourceCulture);
            }
        }
        
        internal static string UniqueViolation {
            get {
                return ResourceManager.GetString("UniqueViolation", resourceCulture);
            }
        }
        
        internal static string UnsupportedFormatVersion {
            get {
                return ResourceManager.GetString("UnsupportedFormatVersion", resourceCulture);
            }
        }
        
        internal static string UnsupportedTextEncoding {
            get {
                return ResourceManager.GetString("UnsupportedTextEncoding", resourceCulture);
            }
        }
        
        internal static string VacuumTargetExists {
            get {
                return ResourceManager.GetString("VacuumTargetExists", resourceCulture);
            }
        }
        
        internal static string WalPageSizeMismatch {
            get {
                return ResourceManager.GetString("WalPageSizeMismatch", resourceCulture);
            }
        }
        
        internal static string WrongPassword {
            get {
                return ResourceManager.GetString("WrongPassword", resourceCulture);
            }
        }
    }
}
