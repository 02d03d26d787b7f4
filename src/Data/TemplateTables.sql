-- Template_ tables that WorkflowHelper.CopyWorkflowTemplate copies with raw SQL. Its statements name
-- them both as dbo.Template_* and as Template_*, so the host's database is named dbo.
CREATE TABLE IF NOT EXISTS Template_WorkflowActivityTemplate (
    IDWorkflowActivityTemplate INT AUTO_INCREMENT PRIMARY KEY,
    IDWorkflowTemplate INT NOT NULL,
    Code VARCHAR(100) NULL,
    Description VARCHAR(500) NULL,
    ActivityDate DATETIME NULL,
    ActualTiming INT NULL,
    ClosingActivity BIT NOT NULL DEFAULT 0,
    Instructions TEXT NULL,
    RelatedLinksKey VARCHAR(100) NULL,
    UploadRequired BIT NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS Template_WorkflowTemplateActivity (
    IDTemplateWorkflowTemplateActivity INT AUTO_INCREMENT PRIMARY KEY,
    IDParentWorkflowTemplate INT NULL,
    IDParentWorkflowActivityTemplate INT NULL,
    IDWorkflowTemplate INT NOT NULL,
    IDWorkflowActivityTemplate INT NOT NULL,
    Sequence INT NULL,
    HoursFrom INT NULL,
    HoursTo INT NULL
);
