using Xunit;

// スタンドインはサンプルファイルを環境変数で受け取るので、テストは一つずつ走らせる
[assembly: CollectionBehavior(DisableTestParallelization = true)]
