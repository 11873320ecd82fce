using System.Text.Json.Serialization;

namespace TaldaTo.ReviewMode;

/// <summary>
/// 레뷰 모드 상태를 백업하기 위한 전용 <see cref="JsonSerializerContext"/>입니다.
/// 백업 대상인 ReviewDraft/ReviewShownSettingFile만 명시적으로 컨텍스트에 포함합니다.
/// Record primary constructor를 올바르게 처리하기 위해
/// JsonSerializerContext 패턴으로 명시적인 타입 정보를 제공해야 합니다.
/// </summary>
[JsonSourceGenerationOptions(
    UseStringEnumConverter = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    WriteIndented = false)]
[JsonSerializable(typeof(ReviewDraft))]
[JsonSerializable(typeof(ReviewShownSettingFile))]
internal sealed partial class ReviewModeJsonContext : JsonSerializerContext;
