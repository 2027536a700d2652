namespace CadCore;

/// <summary>归一化后的 DWG 实体类型 / 归一化實體類型。</summary>
public enum CadEntityType
{
    /// <summary>
    /// Members are numbered from zero in declaration order, so inserting or reordering one changes
    /// the integer value of every later member wherever those integers are stored or compared.
    /// </summary>
    Line,
    Polyline,
    Circle,
    Arc,
    Ellipse,
    Spline,
    DBText,
    MText,
    Hatch,
    BlockReference,
    Dimension,
    DBPoint,
    MLeader,
    Table,
    /// <summary>
    /// Catch-all for entity kinds outside this list. As the last member, its value moves whenever a
    /// member is added above it.
    /// </summary>
    Unsupported
}

/// <summary>断言意图种类 / 斷言意圖種類。</summary>
public enum IntentKind
{
    /// <summary>计数：满足过滤条件的实体数量等于期望数。</summary>
    Count,
    /// <summary>存在性：至少有一个实体满足过滤条件。</summary>
    Exists,
    /// <summary>图层校验：给定 Handle 的实体必须位于指定图层。</summary>
    OnLayer,
    /// <summary>⭐ 空间关系：两组实体的匹配对数量，须落在与指标同义的半开比较区间内（默认 Ge 1 "至少一对"；数字代理，非总体正确性证明）。</summary>
    Near,
    /// <summary>几何范围：每个实体的包围盒整体落入（或允许相交落入）给定区域内。</summary>
    WithinRegion,
    /// <summary>⭐ 平面校验：根据纯 DWG 图元执行 8 条平面质量规则 (悬垂/重复/重叠/未闭合轮廓/自相交/离格/退化/碰撞);严重级 == "off" 关闭。</summary>
    LintClean,
    /// <summary>🧮 插值计算：给定参与变量、表达式公式与期望输出，求值后比对。</summary>
    ComputeAssert,
    /// <summary>⭐ 连通性：经过闭差分阈值间隙图（端点）或容差图（ContactTolerance，端点+边接触，健壮）的连通分量，须满足计数条件 RequireConnected / MaxComponents。</summary>
    Connected,
    /// <summary>✦ 范围覆盖：每个给定点落在至少 MinEntities 个空间过滤实体的包围盒内。</summary>
    CoversPoints,
    /// <summary>◈ 标注可读性（轻量）：每个标注实体的文字锚点必须靠近一个几何实体。</summary>
    LabelNear,
    /// <summary>⛔ 反向规则：分量数须 >= MinComponents（默认 2，即目标实体未全部连通）。</summary>
    NotConnected,
    /// <summary>
    /// Takes its value from its position, so a kind inserted above it renumbers it and every kind
    /// after it.
    /// </summary>
    Angle,
    /// <summary>📐 规范符合性：按平面设计规范校验图上尺寸标注 + 文字规格（反自由发挥）。</summary>
    StandardCompliance,
    /// <summary>📐 逐空间（视口）实体计数：每个模型空间视口内，满足过滤条件的实体数须落在与 Count 同义的半开比较区间内（默认 Eq 1，= "每视口 exactly 1"）。default-layout-out-of-scope（加载时为 no-op）。</summary>
    PerSpaceCount,
    /// <summary>⊙ 文本字段必填（本图论判据）：对每个满足 Selector 的实体，其 CONTENT（MText/DBText.Content）在每个请求的字段名下必须非空；插入的非参数化块以其字面 AttributeValues 对字段名求值。无法证判即违规。仅 Field = null → extract→verify 往返模式。任何情况下都不推断来源内 Unknown 字段。default-layout-out-of-scope（加载时为 no-op）。</summary>
    FieldFilled,
    /// <summary>⊙ 结构化单元格必填（本图论判据）：尺寸标注表（一个按行的表格 Table，其标题/首列判定为尺寸标注表）中，每个表头标为尺寸字段的列在每个数据行都必须非空。无标题列（或尺寸字段列）/ 非尺寸标注表 = 零违规（显式缺口声明），不计入是/否。仅 Field = null → extract→verify 往返模式。default-layout-out-of-scope（加载时为 no-op）。</summary>
    CellFilled,
}

/// <summary>谓词比较操作符 / 謂詞比較運算子。</summary>
public enum CompareOp
{
    /// <summary>
    /// Near documents its default as Ge 1 (at least one pair) and PerSpaceCount as Eq 1 (exactly
    /// one per viewport), both read as half-open comparison intervals.
    /// </summary>
    Eq,
    Ge,
    Le,
    Range
}

/// <summary>标记图形形状 / 標記圖形形狀。</summary>
public enum MarkShape { Square, Circle, Cross }

/// <summary>留底判定的 8 条规则 / 留底判定的 8 條規則。</summary>
public enum LintRule
{
    /// <summary>
    /// Together with Collision these are the eight rules LintClean names, in the same order:
    /// dangling, duplicate, overlap, unclosed, self-intersection, off-grid, degenerate, collision.
    /// </summary>
    DanglingEndpoint,
    DuplicateEntity,
    OverlappingEntity,
    UnclosedPolygon,
    SelfIntersection,
    /// <summary>
    /// When no GridSpacing is passed, IndexConfig.GridSnapTol serves as the grid size for this
    /// rule.
    /// </summary>
    OffSnap,
    DegenerateGeometry,
    /// <summary>⚠️ closed LwPolyline 的两条非相邻边相交（Error，区域精化; 复用几何原语）。</summary>
    Collision,
}

/// <summary>留底判定的严重级 / 留底判定的嚴重等級。</summary>
public enum LintSeverity { Error, Warning, Info }

/// <summary>
/// 判定表指定的数值常量。
/// 字面量严禁散写，一律引用此表。
/// 容差量纲：SnapTol 为图单位绝对值，继承实体的 TolToDistance；
/// 重叠判据：min(longA,longB) > (|A∩B|+1.0)。
/// </summary>
public static class IndexConfig
{
    /// <summary>
    /// Absolute drawing units, not a fraction, so its reach shrinks relative to the geometry as
    /// drawing extents grow.
    /// </summary>
    public const double SnapTol = 0.1;                 // 公差
    /// <summary>
    /// Used with LongMin: a 6000 by 500 bounding box has a ratio of 12 and a longest side above
    /// 5000, so it exceeds both limits.
    /// </summary>
    public const double LongAspectRatio = 10.0;        // 细长判据：最长边/最短边
    public const double LongMin = 5000.0;              // 细长判据：最长边下限
    /// <summary>
    /// A ratio of bounding-box areas, so unitless: a 10 by 10 box inside a 20 by 20 box gives 100 /
    /// 400 = 0.25.
    /// </summary>
    public const double ContainAreaMin = 0.05;         // 显著包容判据：包围盒面积比
    public const double ContainAreaMax = 0.95;         // 出现在缺失容器谓词（默认 true, 仅精化真通用）。
    /// <summary>聚类判据：气泡附着判定 gap &lt;= 文字高度 × 此因子（语义版"接近" Near 的运行期判定）。</summary>
    public const double ProximityGapFactor = 0.05;
    /// <summary>聚类判据：指纹坐标量化步长（图单位），用于 SmallRadiusLongRun 折叠（半圆↔整圆视为同一相似类别）。</summary>
    public const double FingerprintQuantum = 0.5;
    /// <summary>质量留底判定的端点/重叠提取允差。</summary>
    public const double LintEps = 1e-6;
    /// <summary>质量留底 OffSnap 判定的默认网格大小（未传 GridSpacing 时使用）。</summary>
    public const double GridSnapTol = 1e-6;
    /// <summary>重叠判定的相对容差比例。</summary>
    public const double OverlapEpsilonFraction = 0.15;
    /// <summary>重叠判定的绝对容差（图单位）。</summary>
    public const double OverlapAbsoluteEps = 1.0;
    /// <summary>图层混乱、纯几何异常（single-item exploded pattern）判定的最小可疑簇元素数；误报安全，默认仅 Info。</summary>
    public const int HygieneExplodedPatternMin = 4;
    /// <summary>属性基线混乱（单图层内属性离群值）判定的最小簇室内轮廓数；字符串/色相离群值默认 Info，句法异常值升级 Warning；误报安全。</summary>
    public const int HygienePropertyOverrideMin = 5;
    /// <summary>Evidence 子序列上限（top-k，heavier-than-list 排序序列截断用，Info/Warning 共享）。</summary>
    public const int HygieneEvidenceCap = 20;
    /// <summary>图层扫荡最大图层数（近空图 sentinel 过滤）。</summary>
    public const int HygieneLayerCountMax = 50;
    /// <summary>属性基线混乱 text-height variety 阈值（小样式基线假设）。</summary>
    public const int HygieneTextHeightVarietyMax = 6;
    /// <summary>图层扫荡原点离群判据：纯实体空间锚点距质心距离。</summary>
    public const double HygieneOriginDistanceMax = 1_000_000.0;
    /// <summary>图层扫荡无标注图纸 unitless 阈值（GB/T 14665 唯二文件级单位声明，已知漏洞）。</summary>
    public const double HygieneUnitlessExtentMax = 100000.0;
    /// <summary>⭐ RegionBbox 模式结果截断上限（防意外全图聚合占满内存）。</summary>
    public const int AggregateHandleCap = 200;
    /// <summary>'Region' 模式 semantic expansion: raised from AggregateHandleCap=200 per the temporal coupling rule.</summary>
    public const int RegionObjectCap = 200;
    /// <summary>⭐ 自动标注单条链实体数上限（<see cref="Spec.Intent.AutoDimensions"/>），防大图逐条可视断言调用爆炸。</summary>
    public const int AutoDimensionEntityCap = 200;
    /// <summary>⭐ 自动标注基准梯队（X/Y）条数上限。</summary>
    public const int AutoDimensionDatumCap = 100;
    /// <summary>⭐ 自动标注公差 = BBox 跨度的此比例（清理预期偏差后）。</summary>
    public const double AutoDimensionToleranceFraction = 0.001;
    /// <summary>⭐ 自动标注同侧链分行判据：3rd-line gap 因子（gap 大于此因子=跨"间距"=新加标注行）。</summary>
    public const double AutoDimensionRowGapFactor = 0.8;

    // 编辑决策精化——容差/阈值一律走此表，禁止散写字面常量。
    /// <summary>⭐ Scale factor 最小绝对值；小于此 fail-fast（防 1e-9 类近零 factor 投射出数值噪声产物）。</summary>
    public const double EditMinScaleFactor = 1e-9;
    /// <summary>⭐ Mirror axis 退化下限；axis 长度小于此值 fail-fast（与 IndexConfig.ProximityGapFactor 解耦）。</summary>
    public const double EditMinMirrorAxisLength = 1e-9;
    /// <summary>⭐ 编辑结果集截断上限（EditDropped/EditKept 上限 200），防作用于大图爆占满载荷。与 <see cref="AggregateHandleCap"/>/<see cref="RegionObjectCap"/> 解耦。</summary>
    public const int EditEntityCap = 200;
    /// <summary>⭐ PurgeNamed 模式单次 EditBoundaries 字典上限（防一条 spec 触发大批量 disappeared 边界）。</summary>
    public const int EditBoundaryCap = 20;
    /// <summary>⭐ CutByPolygon 单条实体求交参数 t 的几何归一锚 (1e-9)：t 落入 [ε, 1-ε] 视为真切割点，否则退化为"整条在多边形内"/"整条在外"保留原实体；与 <see cref="EditMinScaleFactor"/> / <see cref="EditMinMirrorAxisLength"/> / <see cref="EditKeepAmbiguityFraction"/> 解耦。</summary>
    public const double EditCutParamEpsilon = 1e-9;
    /// <summary>⭐ CutByPolygon/Polygon2D.ContainsProperly 几何歧义阈值（相对多边形扩展直径 1e-6）：边界点（±此容差区域内 Ray-Casting 与扩展直径比判定不确定）→ 保守保留原实体 + count 兜底（禁 silent wrong-result）。</summary>
    public const double EditKeepAmbiguityFraction = 1e-6;
    /// <summary>⭐ CutByPolygon SUMMARY 上限（防大批量切割产 >200 条子段，截断并加审计摘要）。</summary>
    public const int EditSplitCap = 400;

    // 编辑精化原语（scale/CutByPolygon → region-cross /
    // BreakAtPoints → AtPoints）——容差/阈值一律走此表，禁止散写字面常量。
    /// <summary>⭐ BreakAtPoints 断点判定相对 entity 包围盒对角线的容差比例（2%）：entity 的 projection 参数化落在 [t_break - tol_param, t_break + tol_param] ⇒ 视为接近断点而整条归 <c>point-too-close-to-entity</c>（禁 silent wrong-partition）。复用 IndexConfig.GridSnapTol 风格命名但语义单一（容差比例 = 包围盒对角线）。</summary>
    public const double EditBreakPointToleranceFraction = 0.02;
}
