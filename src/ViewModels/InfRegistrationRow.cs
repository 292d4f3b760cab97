/*
 * Shows the progress of registering one INF package as a bindable row. Each call to update
 * replaces the whole progress snapshot and raises PropertyChanged once, with no property name, so
 * all derived columns re-read it. The row's label comes from the package file name, and it also
 * shows elapsed seconds, state text, the file-sharing outcome and a multi-line details text.
 */
using System.ComponentModel;
using FendeDor.Models;

namespace FendeDor.ViewModels;

public sealed class InfRegistrationRow : INotifyPropertyChanged
{
    /// <summary>
    /// Progress is dereferenced without null checks by every display property, so the initial
    /// snapshot must not be null.
    /// </summary>
    public InfRegistrationRow(InfRegistrationProgress progress) { Progress = progress; }
    public event PropertyChangedEventHandler PropertyChanged;
    public InfRegistrationProgress Progress { get; private set; }
    public void update(InfRegistrationProgress value)
    {
        Progress = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }
    public string RelativePath => Progress.RelativePath;
    // GPU별 공급사는 전용 미니포트 INF에 둔다. 다른 등록 대상은 문맥에 맞게만 표시한다.
    public string Manufacturer => Path.GetFileName(Progress.RelativePath).ToLowerInvariant() switch
    {
        "nv_dispi.inf" => "공용",
        "nvaci.inf" => "Acer", "nvadi.inf" => "ADLINK", "nvadvi.inf" => "Advantech",
        "nvaei.inf" => "Acer, PC Partner", "nvaki.inf" or "nvami.inf" => "ASUS", "nvbli.inf" or "nvhmi.inf" => "HP",
        "nvbydi.inf" => "BYD", "nvcvi.inf" => "CLEVO", "nvddi.inf" or "nvdmi.inf" => "Dell", "nvfmi.inf" => "Fujitsu",
        "nvfrwi.inf" => "Framework", "nvfsi.inf" => "PC Partner", "nvgbdi.inf" or "nvgbi.inf" => "GIGABYTE",
        "nvhdci.inf" => "HP, MSI", "nvhqi.inf" => "Huaqin, Xiaomi, HONOR", "nvini.inf" => "Intel",
        "nvlai.inf" or "nvlti.inf" => "Lenovo", "nvlei.inf" => "Lenovo, MSI, Bitland, ZOTAC", "nvlgi.inf" => "ZOTAC",
        "nvloi.inf" => "LG", "nvmdi.inf" or "nvmii.inf" => "MSI", "nvmoi.inf" => "MSI, Palit, ZOTAC",
        "nvmsoai.inf" or "nvmsoi.inf" => "Microsoft", "nvpcdi.inf" => "삼보, PC Partner, ZOTAC", "nvpmi.inf" => "Pegatron",
        "nvpni.inf" => "Matrox, EIZO Rugged Solutions, Curtiss-Wright", "nvqui.inf" => "Quanta, LG, Xiaomi, Wingtech",
        "nvrfi.inf" => "Foxconn, Palit, ZOTAC, Huawei, Yeston, Colorful", "nvrzi.inf" => "Razer",
        "nvsai.inf" or "nvsmi.inf" => "Samsung", "nvtfi.inf" => "AIstone, Intel", "nvwii.inf" or "nvxii.inf" => "Xiaomi",
        "nvwti.inf" => "Wingtech", "nvhda.inf" => "(HD Audio)", "nvpcf.inf" => "(플랫폼 컨트롤러)",
        "nvvad.inf" => "(가상 오디오)", "nvppc.inf" => "(USB-C 컨트롤러)", _ => ""
    };
    public string PublishedName => Progress.PublishedName ?? "";
    /// <summary>
    /// A zero duration shows blank rather than "0.0". Otherwise one decimal is shown, so 12.345
    /// seconds reads "12.3".
    /// </summary>
    public string Elapsed => Progress.Elapsed == TimeSpan.Zero ? "" : $"{Progress.Elapsed.TotalSeconds:N1}";
    /// <summary>
    /// A reused package is split by whether it existed before this run. A failure whose sharing
    /// result has no links gets its own link-failure text.
    /// </summary>
    public string Status => Progress.State switch
    {
        InfRegistrationState.Pending => "대기",
        InfRegistrationState.Registering => "등록 중",
        InfRegistrationState.Registered => "신규 등록",
        InfRegistrationState.Reused => Progress.ExistedBeforeRun ? "이미 등록" : "등록됨",
        InfRegistrationState.Failed => Progress.Sharing is { HasLinks: false } ? "링크 실패" : "실패",
        _ => ""
    };
    /// <summary>
    /// Shows success or failure when a sharing result exists, "unconfirmed" only for a failed
    /// package without one, and blank otherwise.
    /// </summary>
    public string Sharing => Progress.Sharing is { } result
        ? result.HasLinks ? "성공" : "실패"
        : Progress.State == InfRegistrationState.Failed ? "미확인" : "";
    /// <summary>
    /// Empty parts are filtered out, so absent paths, sharing data or errors leave no blank lines.
    /// Byte counts are grouped with thousands separators.
    /// </summary>
    public string Details => string.Join(Environment.NewLine, new string[]
    {
        Progress.RelativePath, Progress.StoreInfPath ?? "",
        Progress.ExistedBeforeRun ? "작업 시작 전에 존재한 패키지" : "",
        Progress.Sharing is { } s
            ? $"공유 {s.LinkedFiles}개 / {s.LinkedBytes:N0} bytes, 별도 파일 {s.SeparateFiles}개 / {s.SeparateBytes:N0} bytes, 확인 불가 {s.UnmappedFiles}개" : "",
        Progress.Error ?? ""
    }.Where(static text => text.Length > 0));
}
