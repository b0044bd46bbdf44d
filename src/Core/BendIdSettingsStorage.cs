/*
 * Stores the add-in's settings in a Revit document through Extensible Storage, as one entity on a
 * DataStorage element. Save looks up or builds the schema under CurrentSchemaGuid, writes every
 * setting as a field inside its own transaction, and commits. Booleans are stored natively, while
 * numbers and enums are stored as invariant-culture strings. Load uses ResolveLoadSchema to choose
 * which schema to read, which may be one of the GUIDs in LegacySchemaGuids. It then copies each
 * field onto a new settings object and keeps the object's default wherever a field is missing,
 * blank, unparsable or out of range. FindStorage is the element lookup that both paths share.
 */
using System;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace alleBex.BendId.Integration.Core
{
    internal static class BendIdSettingsStorage
    {
        /// <summary>
        /// Passed to SetSchemaName only when the schema is first built; every lookup goes by GUID,
        /// never by this name.
        /// </summary>
        private const string SchemaName = "BendIdIntegrationSettings";
        /// <summary>
        /// These names are the keys inside the schema. Renaming one means GetField returns null for
        /// it, so Load stops finding values already stored under the old name and falls back to
        /// false or to the default.
        /// </summary>
        private const string ParameterNameField = "ParameterName";
        private const string RunIdParameterNameField = "RunIdParameterName";
        private const string PrefixField = "Prefix";
        private const string SuffixField = "Suffix";
        private const string EnableBendColoringField = "EnableBendColoring";
        private const string SelectionMethodField = "SelectionMethod";
        private const string LengthCheckSelectionMethodField = "LengthCheckSelectionMethod";
        private const string EnableLengthCheckingField = "EnableLengthChecking";
        private const string LengthCheckThresholdFeetField = "LengthCheckThresholdFeet";
        private const string LengthCheckFullToleranceFeetField = "LengthCheckFullToleranceFeet";
        private const string MergeStraightLengthCheckEnabledField = "MergeStraightLengthCheckEnabled";
        private const string ColorByLengthCheckStraightsEnabledField = "ColorByLengthCheckStraightsEnabled";
        private const string OptimizeRunMaxLengthFeetField = "OptimizeRunMaxLengthFeet";
        private const string OptimizeRunMinCouplingGapFeetField = "OptimizeRunMinCouplingGapFeet";
        private const string OptimizeRunAlignCouplingsEnabledField = "OptimizeRunAlignCouplingsEnabled";
        private const string OptimizeRunColorBendsEnabledField = "OptimizeRunColorBendsEnabled";
        private const string OptimizeRunDebugLogEnabledField = "OptimizeRunDebugLogEnabled";
        private const string OptimizeRunIgnoreExistingBendsEnabledField = "OptimizeRunIgnoreExistingBendsEnabled";
        private const string BelowMaxColorField = "BelowMaxColor";
        private const string FullLengthColorField = "FullLengthColor";
        private const string ExceedingMaxColorField = "ExceedingMaxColor";
        private const string WriteLengthEnabledField = "WriteLengthEnabled";
        private const string WriteLengthParameterNameField = "WriteLengthParameterName";
        private const string OverwriteExistingField = "OverwriteExisting";
        private const string ElongationEnabledField = "ElongationEnabled";
        private const string ElongationParameterNameField = "ElongationParameterName";
        private const string ElongationMethodField = "ElongationMethod";
        private const string ElongationFixedValueInchesField = "ElongationFixedValueInches";
        private const string ElongationA0Field = "ElongationA0";
        private const string ElongationA1Field = "ElongationA1";
        private const string ElongationB0Field = "ElongationB0";
        private const string ElongationB1Field = "ElongationB1";
        private const string ElongationFactorEmtField = "ElongationFactorEmt";
        private const string ElongationFactorImcField = "ElongationFactorImc";
        private const string ElongationFactorRmcField = "ElongationFactorRmc";
        private const string ElongationSizeFactorField = "ElongationSizeFactor";
        private const string ElongationMachineFactorField = "ElongationMachineFactor";
        private const string ElongationRoundingIncrementInchesField = "ElongationRoundingIncrementInches";

        /// <summary>
        /// The only schema Save writes under; GetOrCreateSchema defines every field below under
        /// this GUID.
        /// </summary>
        private static readonly Guid CurrentSchemaGuid = new Guid("2DE47496-2986-4B1F-AA8B-BD6D5F0E2CAA");
        /// <summary>
        /// ResolveLoadSchema searches these in array order when the document has no storage under
        /// the current GUID. The first GUID whose schema is registered and has a storage element
        /// wins, and it is read through the same field names, so any field it lacks leaves a
        /// default.
        /// </summary>
        private static readonly Guid[] LegacySchemaGuids = new[]
        {
            new Guid("6C2A8E53-4B97-4D1F-A6E8-3D5B9C7F2A61"),
            new Guid("9D4E7B26-5A31-4C8F-B7D2-1E6A9C3F5B84"),
            new Guid("4C9B2E75-1D68-4F3A-8B5C-9E2A6D4F1C87"),
            new Guid("7F1E5A92-3C48-4B6D-A9E2-8D4B6F2C1A53"),
            new Guid("2B8D4F63-9E17-4C5A-B2F8-6A3C1E9D5B74"),
            new Guid("A5C3E871-4B6D-4F29-8E1A-7D95B2C4F368"),
            new Guid("6D2F8B49-A1C7-4E35-B9D0-84F6A2C51E97"),
            new Guid("0B9D5A17-4C2E-4B86-A3F1-6E8D2C7B9F44"),
            new Guid("F1A2B3C4-5D6E-7F80-9A1B-2C3D4E5F6A7B"),
            new Guid("E7B3C541-2D4A-4E68-B10F-83D96C4E7F02"),
            new Guid("C4F8A2E6-1B3D-4F57-9A0E-72C85B3D6E91"),
            new Guid("D084D6E0-8C6C-4A03-8763-3A1A24754D0E"),
            new Guid("A48E9323-7E91-4E46-A9F1-889CA2BFA770"),
            new Guid("B7F2D7E2-2F9A-4A9E-9D89-3F218A6D4A4C"),
            new Guid("98EF1A2C-EA8C-4F9E-B8E2-A9A79400A5AA")
        };

        /// <summary>
        /// Never fails on missing data: a null document, an unregistered schema, no storage element
        /// or an invalid entity each return a default BendIdSettings. Otherwise stored values are
        /// laid over that default object one field at a time.
        /// </summary>
        public static BendIdSettings Load(Document document)
        {
            var settings = new BendIdSettings();
            if (document == null)
            {
                return settings;
            }

            Schema schema = ResolveLoadSchema(document);
            if (schema == null)
            {
                return settings;
            }

            DataStorage storage = FindStorage(document, schema);
            if (storage == null)
            {
                return settings;
            }

            Entity entity = storage.GetEntity(schema);
            if (!entity.IsValid())
            {
                return settings;
            }

            // GetStringValue turns a missing field or a null value into an empty string, so
            // ParameterName, Prefix and Suffix load as empty text rather than null.
            settings.ParameterName = GetStringValue(entity, schema, ParameterNameField);
            settings.RunIdParameterName = GetStringValue(entity, schema, RunIdParameterNameField);
            // A run-id name that is empty, whitespace or absent from the schema is replaced with
            // the class default, so this setting is never blank after Load.
            if (string.IsNullOrWhiteSpace(settings.RunIdParameterName))
            {
                settings.RunIdParameterName = BendIdSettings.DefaultRunIdParameterName;
            }
            settings.Prefix = GetStringValue(entity, schema, PrefixField);
            settings.Suffix = GetStringValue(entity, schema, SuffixField);

            // Booleans read with this pattern become false when the schema lacks the field,
            // overriding whatever default the settings object had.
            Field enableField = schema.GetField(EnableBendColoringField);
            settings.EnableBendColoring = enableField != null && entity.Get<bool>(enableField);

            Field enableLengthField = schema.GetField(EnableLengthCheckingField);
            settings.EnableLengthChecking = enableLengthField != null && entity.Get<bool>(enableLengthField);

            // Numbers are stored as text and parsed with the invariant culture, matching how Save
            // formats them. Unparsable text keeps the default, and so does a value at or below
            // zero. Example: a stored "0" parses, but it fails the > 0 test, so
            // LengthCheckThresholdFeet stays at its default.
            double thresholdFeet;
            if (double.TryParse(GetStringValue(entity, schema, LengthCheckThresholdFeetField),
                NumberStyles.Float, CultureInfo.InvariantCulture, out thresholdFeet) && thresholdFeet > 0)
            {
                settings.LengthCheckThresholdFeet = thresholdFeet;
            }

            // Unlike the threshold, the tolerance accepts zero: "0" is taken, while "-0.5" is
            // ignored.
            double tolFeet;
            if (double.TryParse(GetStringValue(entity, schema, LengthCheckFullToleranceFeetField),
                NumberStyles.Float, CultureInfo.InvariantCulture, out tolFeet) && tolFeet >= 0)
            {
                settings.LengthCheckFullToleranceFeet = tolFeet;
            }

            // Unlike the booleans above, these are assigned only when the field exists, so a
            // schema without them keeps the settings object's own defaults instead of false.
            Field mergeField = schema.GetField(MergeStraightLengthCheckEnabledField);
            if (mergeField != null)
            {
                settings.MergeStraightLengthCheckEnabled = entity.Get<bool>(mergeField);
            }

            Field lcStraightColorField = schema.GetField(ColorByLengthCheckStraightsEnabledField);
            if (lcStraightColorField != null)
            {
                settings.ColorByLengthCheckStraightsEnabled = entity.Get<bool>(lcStraightColorField);
            }

            // Both run-optimization numbers must be strictly positive to replace their defaults;
            // "0" or a negative value is dropped.
            double optimizeMaxFt;
            if (double.TryParse(GetStringValue(entity, schema, OptimizeRunMaxLengthFeetField),
                NumberStyles.Float, CultureInfo.InvariantCulture, out optimizeMaxFt) && optimizeMaxFt > 0)
            {
                settings.OptimizeRunMaxLengthFeet = optimizeMaxFt;
            }

            double gapFt;
            if (double.TryParse(GetStringValue(entity, schema, OptimizeRunMinCouplingGapFeetField),
                NumberStyles.Float, CultureInfo.InvariantCulture, out gapFt) && gapFt > 0)
            {
                settings.OptimizeRunMinCouplingGapFeet = gapFt;
            }

            Field alignField = schema.GetField(OptimizeRunAlignCouplingsEnabledField);
            if (alignField != null)
            {
                settings.OptimizeRunAlignCouplingsEnabled = entity.Get<bool>(alignField);
            }

            Field optColorBendsField = schema.GetField(OptimizeRunColorBendsEnabledField);
            if (optColorBendsField != null)
            {
                settings.OptimizeRunColorBendsEnabled = entity.Get<bool>(optColorBendsField);
            }

            Field optDebugField = schema.GetField(OptimizeRunDebugLogEnabledField);
            if (optDebugField != null)
            {
                settings.OptimizeRunDebugLogEnabled = entity.Get<bool>(optDebugField);
            }

            Field optIgnoreExistingBendsField = schema.GetField(OptimizeRunIgnoreExistingBendsEnabledField);
            if (optIgnoreExistingBendsField != null)
            {
                settings.OptimizeRunIgnoreExistingBendsEnabled = entity.Get<bool>(optIgnoreExistingBendsField);
            }

            // Enum names match case-insensitively. An empty string from a missing field fails to
            // parse, so the default method stays.
            BendIdSelectionMethod selectionMethod;
            if (Enum.TryParse(GetStringValue(entity, schema, SelectionMethodField), true, out selectionMethod))
            {
                settings.SelectionMethod = selectionMethod;
            }

            LengthCheckSelectionMethod lengthCheckSelectionMethod;
            if (Enum.TryParse(GetStringValue(entity, schema, LengthCheckSelectionMethodField), true, out lengthCheckSelectionMethod))
            {
                settings.LengthCheckSelectionMethod = lengthCheckSelectionMethod;
            }

            // Colour text is kept exactly as stored, with no format check; only a blank value
            // falls back to the default.
            string below = GetStringValue(entity, schema, BelowMaxColorField);
            if (!string.IsNullOrWhiteSpace(below))
            {
                settings.BelowMaxColor = below;
            }

            string full = GetStringValue(entity, schema, FullLengthColorField);
            if (!string.IsNullOrWhiteSpace(full))
            {
                settings.FullLengthColor = full;
            }

            string over = GetStringValue(entity, schema, ExceedingMaxColorField);
            if (!string.IsNullOrWhiteSpace(over))
            {
                settings.ExceedingMaxColor = over;
            }

            // WriteLengthEnabled and OverwriteExisting use the false-when-missing pattern. The
            // length parameter name is taken verbatim and may be empty.
            Field writeLenField = schema.GetField(WriteLengthEnabledField);
            settings.WriteLengthEnabled = writeLenField != null && entity.Get<bool>(writeLenField);
            settings.WriteLengthParameterName = GetStringValue(entity, schema, WriteLengthParameterNameField);

            Field overwriteField = schema.GetField(OverwriteExistingField);
            settings.OverwriteExisting = overwriteField != null && entity.Get<bool>(overwriteField);

            // Elongation settings
            Field elongationEnabledField = schema.GetField(ElongationEnabledField);
            settings.ElongationEnabled = elongationEnabledField != null && entity.Get<bool>(elongationEnabledField);
            settings.ElongationParameterName = GetStringValue(entity, schema, ElongationParameterNameField);

            ElongationMethod elongationMethod;
            if (Enum.TryParse(GetStringValue(entity, schema, ElongationMethodField), true, out elongationMethod))
            {
                settings.ElongationMethod = elongationMethod;
            }

            // GetDoubleValue is given the current default as its fallback, so a missing or
            // unparsable field leaves the default unchanged. A negative fixed value is also
            // rejected here.
            double fixedVal = GetDoubleValue(entity, schema, ElongationFixedValueInchesField, settings.ElongationFixedValueInches);
            if (fixedVal >= 0)
            {
                settings.ElongationFixedValueInches = fixedVal;
            }

            // Coefficients and factors get no range check on load; any parsable number, including
            // zero or a negative, is accepted.
            settings.ElongationA0 = GetDoubleValue(entity, schema, ElongationA0Field, settings.ElongationA0);
            settings.ElongationA1 = GetDoubleValue(entity, schema, ElongationA1Field, settings.ElongationA1);
            settings.ElongationB0 = GetDoubleValue(entity, schema, ElongationB0Field, settings.ElongationB0);
            settings.ElongationB1 = GetDoubleValue(entity, schema, ElongationB1Field, settings.ElongationB1);

            settings.ElongationFactorEmt = GetDoubleValue(entity, schema, ElongationFactorEmtField, settings.ElongationFactorEmt);
            settings.ElongationFactorImc = GetDoubleValue(entity, schema, ElongationFactorImcField, settings.ElongationFactorImc);
            settings.ElongationFactorRmc = GetDoubleValue(entity, schema, ElongationFactorRmcField, settings.ElongationFactorRmc);

            settings.ElongationSizeFactor = GetDoubleValue(entity, schema, ElongationSizeFactorField, settings.ElongationSizeFactor);
            settings.ElongationMachineFactor = GetDoubleValue(entity, schema, ElongationMachineFactorField, settings.ElongationMachineFactor);

            // An increment at or below zero is ignored and the default increment is kept, so later
            // rounding never sees a non-positive step from storage.
            double roundInc = GetDoubleValue(entity, schema, ElongationRoundingIncrementInchesField, settings.ElongationRoundingIncrementInches);
            if (roundInc > 0)
            {
                settings.ElongationRoundingIncrementInches = roundInc;
            }

            return settings;
        }

        /// <summary>
        /// Throws ArgumentNullException for a null document or null settings. Starts and commits
        /// its own transaction, so it cannot run while another transaction is open on the document.
        /// Every field is rewritten on each call, and nothing is merged from the previous entity.
        /// </summary>
        public static void Save(Document document, BendIdSettings settings)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }

            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            // The schema is obtained before the transaction starts because FindStorage needs it to
            // test elements.
            Schema schema = GetOrCreateSchema();

            using (Transaction transaction = new Transaction(document, "Save Bend Id Settings"))
            {
                transaction.Start();

                // Only an element holding an entity of the current schema is reused. If none
                // exists, a new DataStorage element is created, even when an element holding one
                // of the listed older-GUID schemas is present.
                Element storageElement = FindStorage(document, schema);
                if (storageElement == null)
                {
                    storageElement = DataStorage.Create(document);
                }

                // A new entity is filled with every field below. Null strings are replaced with
                // empty text or fixed fallbacks before being set.
                Entity entity = new Entity(schema);
                entity.Set(schema.GetField(ParameterNameField), settings.ParameterName ?? string.Empty);
                entity.Set(schema.GetField(RunIdParameterNameField), settings.EffectiveRunIdParameterName);
                entity.Set(schema.GetField(PrefixField), settings.Prefix ?? string.Empty);
                entity.Set(schema.GetField(SuffixField), settings.Suffix ?? string.Empty);
                entity.Set(schema.GetField(EnableBendColoringField), settings.EnableBendColoring);
                entity.Set(schema.GetField(SelectionMethodField), settings.SelectionMethod.ToString());
                entity.Set(schema.GetField(LengthCheckSelectionMethodField), settings.LengthCheckSelectionMethod.ToString());
                entity.Set(schema.GetField(EnableLengthCheckingField), settings.EnableLengthChecking);
                // Out-of-range numbers are normalized before writing: a threshold at or below zero
                // becomes 10.0, and a negative tolerance becomes the class default. Example:
                // LengthCheckThresholdFeet = -3 is stored as "10".
                double thFt = settings.LengthCheckThresholdFeet > 0 ? settings.LengthCheckThresholdFeet : 10.0;
                entity.Set(schema.GetField(LengthCheckThresholdFeetField), thFt.ToString(CultureInfo.InvariantCulture));
                double tolFt = settings.LengthCheckFullToleranceFeet >= 0 ? settings.LengthCheckFullToleranceFeet : BendIdSettings.DefaultLengthCheckFullToleranceFeet;
                entity.Set(schema.GetField(LengthCheckFullToleranceFeetField), tolFt.ToString(CultureInfo.InvariantCulture));
                entity.Set(schema.GetField(MergeStraightLengthCheckEnabledField), settings.MergeStraightLengthCheckEnabled);
                entity.Set(schema.GetField(ColorByLengthCheckStraightsEnabledField), settings.ColorByLengthCheckStraightsEnabled);
                double optimizeMaxFt = settings.EffectiveMaxLengthFeet;
                entity.Set(schema.GetField(OptimizeRunMaxLengthFeetField), optimizeMaxFt.ToString(CultureInfo.InvariantCulture));
                // A gap at or below zero is stored as 1.0, so Load's > 0 test always accepts what
                // Save wrote.
                double gapFt = settings.OptimizeRunMinCouplingGapFeet > 0 ? settings.OptimizeRunMinCouplingGapFeet : 1.0;
                entity.Set(schema.GetField(OptimizeRunMinCouplingGapFeetField), gapFt.ToString(CultureInfo.InvariantCulture));
                entity.Set(schema.GetField(OptimizeRunAlignCouplingsEnabledField), settings.OptimizeRunAlignCouplingsEnabled);
                entity.Set(schema.GetField(OptimizeRunColorBendsEnabledField), settings.OptimizeRunColorBendsEnabled);
                entity.Set(schema.GetField(OptimizeRunDebugLogEnabledField), settings.OptimizeRunDebugLogEnabled);
                entity.Set(schema.GetField(OptimizeRunIgnoreExistingBendsEnabledField), settings.OptimizeRunIgnoreExistingBendsEnabled);
                // A null colour is written as a fixed comma-separated fallback. A blank but
                // non-null string is written as-is, and Load then ignores it in favour of its
                // default.
                entity.Set(schema.GetField(BelowMaxColorField), settings.BelowMaxColor ?? "255,255,0");
                entity.Set(schema.GetField(FullLengthColorField), settings.FullLengthColor ?? "0,200,0");
                entity.Set(schema.GetField(ExceedingMaxColorField), settings.ExceedingMaxColor ?? "255,0,0");
                entity.Set(schema.GetField(WriteLengthEnabledField), settings.WriteLengthEnabled);
                entity.Set(schema.GetField(WriteLengthParameterNameField), settings.WriteLengthParameterName ?? string.Empty);
                entity.Set(schema.GetField(OverwriteExistingField), settings.OverwriteExisting);

                entity.Set(schema.GetField(ElongationEnabledField), settings.ElongationEnabled);
                entity.Set(schema.GetField(ElongationParameterNameField), settings.ElongationParameterName ?? string.Empty);
                entity.Set(schema.GetField(ElongationMethodField), settings.ElongationMethod.ToString());
                // A negative fixed elongation is clamped to 0, which Load's >= 0 check then
                // accepts.
                SetDoubleValue(entity, schema, ElongationFixedValueInchesField, Math.Max(0, settings.ElongationFixedValueInches));
                SetDoubleValue(entity, schema, ElongationA0Field, settings.ElongationA0);
                SetDoubleValue(entity, schema, ElongationA1Field, settings.ElongationA1);
                SetDoubleValue(entity, schema, ElongationB0Field, settings.ElongationB0);
                SetDoubleValue(entity, schema, ElongationB1Field, settings.ElongationB1);
                SetDoubleValue(entity, schema, ElongationFactorEmtField, settings.ElongationFactorEmt);
                SetDoubleValue(entity, schema, ElongationFactorImcField, settings.ElongationFactorImc);
                SetDoubleValue(entity, schema, ElongationFactorRmcField, settings.ElongationFactorRmc);
                SetDoubleValue(entity, schema, ElongationSizeFactorField, settings.ElongationSizeFactor);
                SetDoubleValue(entity, schema, ElongationMachineFactorField, settings.ElongationMachineFactor);
                // Mirrors Load's > 0 rule: a non-positive increment is saved as the class default.
                SetDoubleValue(entity, schema, ElongationRoundingIncrementInchesField,
                    settings.ElongationRoundingIncrementInches > 0 ? settings.ElongationRoundingIncrementInches : BendIdSettings.DefaultElongationRoundingIncrementInches);

                // SetEntity replaces any entity of this schema already on the element. The change
                // persists only once Commit succeeds.
                storageElement.SetEntity(entity);
                transaction.Commit();
            }
        }

        /// <summary>
        /// If the schema is already registered in the session, it is returned as-is; otherwise it
        /// is built here and registered by Finish. The field types must agree with the Get and Set
        /// calls: bool fields are read with Get&lt;bool&gt;, and every number and enum is a string.
        /// </summary>
        private static Schema GetOrCreateSchema()
        {
            Schema schema = Schema.Lookup(CurrentSchemaGuid);
            if (schema != null)
            {
                return schema;
            }

            SchemaBuilder builder = new SchemaBuilder(CurrentSchemaGuid);
            builder.SetSchemaName(SchemaName);
            // Public read and write access means these fields are not restricted to this add-in.
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField(ParameterNameField, typeof(string));
            builder.AddSimpleField(RunIdParameterNameField, typeof(string));
            builder.AddSimpleField(PrefixField, typeof(string));
            builder.AddSimpleField(SuffixField, typeof(string));
            builder.AddSimpleField(EnableBendColoringField, typeof(bool));
            builder.AddSimpleField(SelectionMethodField, typeof(string));
            builder.AddSimpleField(LengthCheckSelectionMethodField, typeof(string));
            builder.AddSimpleField(EnableLengthCheckingField, typeof(bool));
            builder.AddSimpleField(LengthCheckThresholdFeetField, typeof(string));
            builder.AddSimpleField(LengthCheckFullToleranceFeetField, typeof(string));
            builder.AddSimpleField(MergeStraightLengthCheckEnabledField, typeof(bool));
            builder.AddSimpleField(ColorByLengthCheckStraightsEnabledField, typeof(bool));
            builder.AddSimpleField(OptimizeRunMaxLengthFeetField, typeof(string));
            builder.AddSimpleField(OptimizeRunMinCouplingGapFeetField, typeof(string));
            builder.AddSimpleField(OptimizeRunAlignCouplingsEnabledField, typeof(bool));
            builder.AddSimpleField(OptimizeRunColorBendsEnabledField, typeof(bool));
            builder.AddSimpleField(OptimizeRunDebugLogEnabledField, typeof(bool));
            builder.AddSimpleField(OptimizeRunIgnoreExistingBendsEnabledField, typeof(bool));
            builder.AddSimpleField(BelowMaxColorField, typeof(string));
            builder.AddSimpleField(FullLengthColorField, typeof(string));
            builder.AddSimpleField(ExceedingMaxColorField, typeof(string));
            builder.AddSimpleField(WriteLengthEnabledField, typeof(bool));
            builder.AddSimpleField(WriteLengthParameterNameField, typeof(string));
            builder.AddSimpleField(OverwriteExistingField, typeof(bool));
            builder.AddSimpleField(ElongationEnabledField, typeof(bool));
            builder.AddSimpleField(ElongationParameterNameField, typeof(string));
            builder.AddSimpleField(ElongationMethodField, typeof(string));
            builder.AddSimpleField(ElongationFixedValueInchesField, typeof(string));
            builder.AddSimpleField(ElongationA0Field, typeof(string));
            builder.AddSimpleField(ElongationA1Field, typeof(string));
            builder.AddSimpleField(ElongationB0Field, typeof(string));
            builder.AddSimpleField(ElongationB1Field, typeof(string));
            builder.AddSimpleField(ElongationFactorEmtField, typeof(string));
            builder.AddSimpleField(ElongationFactorImcField, typeof(string));
            builder.AddSimpleField(ElongationFactorRmcField, typeof(string));
            builder.AddSimpleField(ElongationSizeFactorField, typeof(string));
            builder.AddSimpleField(ElongationMachineFactorField, typeof(string));
            builder.AddSimpleField(ElongationRoundingIncrementInchesField, typeof(string));

            return builder.Finish();
        }

        /// <summary>
        /// Prefers the current schema when a storage element already carries it, then tries each
        /// listed GUID in order. When nothing matches, it returns the current schema, which may be
        /// null if it was never registered. Load treats that null, and the missing storage that
        /// follows, as a reason to return defaults.
        /// </summary>
        private static Schema ResolveLoadSchema(Document document)
        {
            Schema current = Schema.Lookup(CurrentSchemaGuid);
            if (current != null && FindStorage(document, current) != null)
            {
                return current;
            }

            foreach (Guid legacyGuid in LegacySchemaGuids)
            {
                Schema legacySchema = Schema.Lookup(legacyGuid);
                if (legacySchema != null && FindStorage(document, legacySchema) != null)
                {
                    return legacySchema;
                }
            }

            return current;
        }

        /// <summary>
        /// A field absent from the schema and a stored null both come back as an empty string, so
        /// callers never handle null.
        /// </summary>
        private static string GetStringValue(Entity entity, Schema schema, string fieldName)
        {
            Field field = schema.GetField(fieldName);
            if (field == null)
            {
                return string.Empty;
            }

            return entity.Get<string>(field) ?? string.Empty;
        }

        /// <summary>
        /// Returns the fallback when the text is empty or is not an invariant-culture number. Range
        /// checks are left to the callers.
        /// </summary>
        private static double GetDoubleValue(Entity entity, Schema schema, string fieldName, double fallback)
        {
            double value;
            string raw = GetStringValue(entity, schema, fieldName);
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return fallback;
            }
            return value;
        }

        /// <summary>
        /// Uses the invariant culture so the decimal point survives any user locale and
        /// GetDoubleValue can parse the value back.
        /// </summary>
        private static void SetDoubleValue(Entity entity, Schema schema, string fieldName, double value)
        {
            entity.Set(schema.GetField(fieldName), value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Scans every DataStorage element and returns the first one with a valid entity for the
        /// schema, or null if there is none. If several qualify, which one comes first depends on
        /// collector order.
        /// </summary>
        private static DataStorage FindStorage(Document document, Schema schema)
        {
            return new FilteredElementCollector(document)
                .OfClass(typeof(DataStorage))
                .Cast<DataStorage>()
                .FirstOrDefault(storage => storage.GetEntity(schema).IsValid());
        }
    }
}
