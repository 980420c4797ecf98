CREATE TABLE CrawlerDetails (
    Id int IDENTITY PRIMARY KEY,
    Name nvarchar(500),
    Price nvarchar(100),
    Image nvarchar(1000),
    Link nvarchar(1000)
);
