-- The table that the pages' SQL uses: a document's id, its image and its annotations.
CREATE TABLE ts_docs (id int PRIMARY KEY, image image, annotations ntext);
